using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace NetSim.Gui
{
	/// <summary>
	/// The writer MainForm puts behind Console: appends the text to a text box. It is written
	/// from other threads too; their text is handed to the text box's thread.
	/// </summary>
	public class GuiConsoleWriter : TextWriter
	{
		private delegate void AppendDelegate(string text);

		private TextBox textBox;

		public GuiConsoleWriter(TextBox textBox)
		{
			this.textBox = textBox;
		}

		public override Encoding Encoding {get {return Encoding.Unicode;}}

		public override void Write(char value)
		{
			Write(value.ToString());
		}

		public override void Write(char[] buffer, int index, int count)
		{
			Write(new string(buffer, index, count));
		}

		public override void Write(string value)
		{
			if (value == null || value.Length == 0) return;
			if (textBox.InvokeRequired) textBox.BeginInvoke(new AppendDelegate(Append), new object[] {value});
			else Append(value);
		}

		private void Append(string text)
		{
			if (!textBox.IsDisposed) textBox.AppendText(text);
		}
	}
}
