/*
 * Holds token metadata with no runtime data: each member's getter returns null and exists only to
 * carry a TokenAttribute or ContextToken. CommonAttributes describes the if, unless and verbose
 * attributes. ContextMaps links the element names fileGroup, fileSync and downloader to token IDs;
 * the fileGroup and downloader IDs match the LexicToken IDs on ConfigElement and FileDownloadTask.
 */
namespace GarreLix.FileManage.Shared.NAnt
{
    #region using
    using GarreLix.Code.Generators;
    using global::NAnt.Core.Attributes;
    #endregion

    public class CommonAttributes
    {
        [TokenAttribute("if", vType = ValueType.Inherit, Description = "If true then the task will be executed; otherwise, skipped. The default is true.")]
        public object if_obj { get { return null; } }

        [TokenAttribute("unless", vType = ValueType.Inherit, Description = "Opposite of if. If false then the task will be executed; otherwise, skipped. The default is false.")]
        public object unless_obj { get { return null; } }

        [TokenAttribute("verbose", "false", vType = ValueType.Boolean, Description = "Determines whether the task should report detailed build log messages. The default is false.")]
        public object verbose_obj { get { return null; } }
    }

    public class ContextMaps
    {
        [ContextToken("fileGroup", "Files Operation", "*", TokenID = "___config.filesync.garrelix")]
        public object filegroup_obj { get { return null; } }

        [ContextToken("fileSync", "Files Operation", "*", TokenID = "___filesync.garrelix")]
        public object filesync_obj { get { return null; } }

        [ContextToken("downloader", "Files Operation", "*", TokenID = "___filedownload.remote.garrelix")]
        public object downloader_obj { get { return null; } }
    }
}
