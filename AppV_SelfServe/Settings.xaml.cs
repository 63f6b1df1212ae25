/*
 * Fills the settings window's text with every public field of the configuration held by
 * MainWindow, found by reflection, so a field added to ToolConfig is listed here without further
 * change.
 */
using System.Reflection;
using System.Text;
using System.Windows;

namespace AppV_SelfServe
{
    /// <summary>
    /// File/Settings: the configuration that ToolConfig read, one value a line; nothing here edits it.
    /// </summary>
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
            StringBuilder text = new StringBuilder();
            foreach (FieldInfo field in typeof(ToolConfig).GetFields())
            {
                object value = field.GetValue(MainWindow.M_Configuration);
                // A non-empty secret is shown masked, while an empty one stays visible as empty.
                if (field.Name == "R_AadAppSecret" && !string.IsNullOrEmpty(value as string))
                {
                    value = "********";
                }
                // Substring(2) drops the "R_" prefix, so R_TimerValue holding 30 prints as
                // "TimerValue = 30".
                text.AppendLine(field.Name.Substring(2) + " = " + value);
            }
            ConfigurationText.Text = text.ToString();
        }
    }
}
