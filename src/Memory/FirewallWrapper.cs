/*
 * Answers three questions about Windows Firewall by creating its COM objects afresh on each call:
 * whether the current profile has it off, whether the host executable is an enabled authorized
 * application, and whether an enabled inbound allow rule for the host covers TCP. Late binding
 * through dynamic means any COM failure reaches the caller as an exception.
 */
using System;
using System.Windows.Forms;

namespace FFXIV_ACT_Plugin.Memory
{
    /// <summary>
    /// Reads the Windows Firewall settings through its COM objects, created from their ProgIDs.
    /// Where they cannot be created, the exception reaches the caller.
    /// </summary>
    internal class FirewallWrapper
    {
        /// <summary>
        /// Values of the firewall API's protocol, direction and action fields that the rule check
        /// compares against. 256 is the API's any-protocol value, so a rule for all protocols also
        /// counts.
        /// </summary>
        private const int NET_FW_IP_PROTOCOL_TCP = 6;
        private const int NET_FW_IP_PROTOCOL_ANY = 256;
        private const int NET_FW_RULE_DIR_IN = 1;
        private const int NET_FW_ACTION_ALLOW = 1;

        private static dynamic CreateComObject(string progId)
        {
            Type type = Type.GetTypeFromProgID(progId);
            if (type == null)
            {
                throw new InvalidOperationException("Windows Firewall [" + progId + "] is not available.");
            }
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Matches on the full path of the running executable, ignoring case. An empty or missing
        /// path never matches.
        /// </summary>
        private static bool IsHostProgram(string path)
        {
            return !string.IsNullOrEmpty(path) && string.Equals(path, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsFirewallDisabled()
        {
            dynamic manager = CreateComObject("HNetCfg.FwMgr");
            // Reads the current profile only, so the firewall may still be on in another profile.
            return !(bool)manager.LocalPolicy.CurrentProfile.FirewallEnabled;
        }

        /// <summary>Whether the host program is an enabled authorized application.</summary>
        public bool IsFirewallApplicationConfigured()
        {
            dynamic manager = CreateComObject("HNetCfg.FwMgr");
            foreach (dynamic application in manager.LocalPolicy.CurrentProfile.AuthorizedApplications)
            {
                if (IsHostProgram((string)application.ProcessImageFileName) && (bool)application.Enabled)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether an enabled rule lets the host program's TCP traffic in.</summary>
        public bool IsFirewallRuleConfigured()
        {
            // Uses the newer policy object, whose rules carry direction, action and protocol. The
            // older manager in IsFirewallApplicationConfigured lists only applications.
            dynamic policy = CreateComObject("HNetCfg.FwPolicy2");
            foreach (dynamic rule in policy.Rules)
            {
                int protocol = (int)rule.Protocol;
                if (IsHostProgram((string)rule.ApplicationName) && (bool)rule.Enabled
                    && (int)rule.Direction == NET_FW_RULE_DIR_IN && (int)rule.Action == NET_FW_ACTION_ALLOW
                    && (protocol == NET_FW_IP_PROTOCOL_TCP || protocol == NET_FW_IP_PROTOCOL_ANY))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
