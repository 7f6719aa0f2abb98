/*
 * User-scoped settings of the main window: the last question, saved when the window closes and
 * restored when it loads.
 */
using System.Configuration;

namespace Lanrara.ai.SemanticSearch
{
    internal sealed class Form1Settings : ApplicationSettingsBase
    {
        public static Form1Settings Default { get; } = (Form1Settings)Synchronized(new Form1Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string askChatGPTTextBox
        {
            get => (string)this[nameof(askChatGPTTextBox)];
            set => this[nameof(askChatGPTTextBox)] = value;
        }
    }
}
