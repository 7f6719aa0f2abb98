/*
 * User-scoped settings of the indexer window: the last file or folder path, saved when the window
 * closes and restored when it loads.
 */
using System.Configuration;

namespace Lanrara.ai.SemanticSearch
{
    internal sealed class DocIndexerFormSettings : ApplicationSettingsBase
    {
        public static DocIndexerFormSettings Default { get; } = (DocIndexerFormSettings)Synchronized(new DocIndexerFormSettings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string textBoxFromDragAndDrop
        {
            get => (string)this[nameof(textBoxFromDragAndDrop)];
            set => this[nameof(textBoxFromDragAndDrop)] = value;
        }
    }
}
