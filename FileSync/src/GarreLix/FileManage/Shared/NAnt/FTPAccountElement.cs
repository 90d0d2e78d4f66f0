/*
 * Describes an FTP account as an <ftpAccount> NAnt element: domain and baseFolder are required,
 * port defaults to 21, and user and password default to empty strings. NAnt fills the properties
 * from the element's attributes, and the TokenAttribute on each property repeats the attribute
 * name with a value type and a description. FileSyncTask copies these values into a Config's FTP
 * fields, turning the backslashes in BaseDir into slashes.
 */
using System;
using System.ComponentModel;

using NAnt.Core.Attributes;
using NAnt.Core;

using GarreLix.Code.Generators;

namespace GarreLix.FileManage.Shared.NAnt
{
    [ElementName("ftpAccount")]
    [LexicToken("___ftpacc.filesync.garrelix", DisplayName="domain", AcceptCommonAttrib=false)]
    public class FtpAccountElement : global::NAnt.Core.Element
    {
        private string          _domain;
        private string          _baseDir;
        /// <summary>
        /// Kept when the port attribute is omitted; 21 is FTP's standard control port.
        /// </summary>
        private int             _port = 21;
        /// <summary>
        /// Empty rather than null, so an omitted user or password still yields a string in the
        /// Config.
        /// </summary>
        private string          _user = "";
        private string          _password = "";
        
        [TokenAttribute("domain", true, "", vType = GarreLix.Code.Generators.ValueType.TokenTypeString, Description="The domain name or ip address of the ftp server.")]
        [TaskAttribute("domain", Required = true)]
        public string Domain
        {
            get { return _domain;}
            set { _domain= value;}
        }
        [TaskAttribute("baseFolder", Required = true)]
        [TokenAttribute("baseFolder", true, "", vType = GarreLix.Code.Generators.ValueType.TokenTypeString, Description="An existing folder on the server. It should be set to the base directory assigned to the producer.")]
        public string BaseDir
        {
            get { return _baseDir;}
            set { _baseDir= value;}
        }
        [TaskAttribute("port")]
        [TokenAttribute("port", "", vType = GarreLix.Code.Generators.ValueType.TokenTypeInteger, Description="The serving port of the ftp server. Default one is used if left empty.")]
        public int Port
        {
            get { return _port;}
            set { _port= value;}
        }
        
        [TaskAttribute("user")]
        [TokenAttribute("user", "", vType = GarreLix.Code.Generators.ValueType.TokenTypeString, Description="The user name used to access the ftp server.")]
        public string User 
        {
            get { return _user;}
            set { _user = value;}
        }
        [TaskAttribute("password")]
        [TokenAttribute("password", "", vType = GarreLix.Code.Generators.ValueType.TokenTypeString, Description="The password used to access the ftp server.")]
        public string Password
        {
            get { return _password;}
            set { _password = value;}
        }
    }
}
