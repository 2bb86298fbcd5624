using System;
using System.Windows.Forms;

namespace FFXIV_ACT_Plugin
{
	/// <summary>
	/// A settings page: one control per setting, top to bottom. Each change calls
	/// OnSettingsChanged, which builds a new settings object and raises the page's event.
	/// </summary>
	public abstract class SettingsPage : UserControl
	{
		private readonly FlowLayoutPanel _panel;

		/// <summary>While set, control changes raise no event (the page is filling its controls).</summary>
		protected bool Loading;

		protected SettingsPage()
		{
			_panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
			Controls.Add(_panel);
		}

		protected abstract void OnSettingsChanged();

		private void Changed(object sender, EventArgs e)
		{
			if (!Loading)
			{
				OnSettingsChanged();
			}
		}

		protected void AddControl(Control control)
		{
			_panel.Controls.Add(control);
		}

		protected CheckBox AddCheckBox(string name, string text)
		{
			var box = new CheckBox { Name = name, Text = text, AutoSize = true };
			box.CheckedChanged += Changed;
			AddControl(box);
			return box;
		}

		protected ComboBox AddComboBox(string name, string label, object[] items)
		{
			var box = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
			box.Items.AddRange(items);
			box.SelectedIndex = 0;
			box.SelectedIndexChanged += Changed;
			AddRow(label, box);
			return box;
		}

		protected NumericUpDown AddNumber(string name, string label, int minimum, int maximum, int value)
		{
			var box = new NumericUpDown { Name = name, Minimum = minimum, Maximum = maximum, Value = value, Width = 80 };
			box.ValueChanged += Changed;
			AddRow(label, box);
			return box;
		}

		private void AddRow(string label, Control control)
		{
			var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
			row.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
			row.Controls.Add(control);
			AddControl(row);
		}
	}
}
