/*
 * Loads an XML file of <configuration> nodes under a <configurations> root into a Config array,
 * reading the optional waitEndKey flag (default false) from the root. Each node becomes a Config
 * in document order, and its constructor may prompt on the console for a version before the next
 * node is read.
 */
using System;
using System.Xml;
using System.Collections;
namespace GarreLix.FileManage.Shared.NAnt
{
	public class Configs
	{
		public Config [] Items ;
		public bool WaitEnd ;

		/// <summary>
		/// Used by the NAnt task, which fills Items itself.
		/// </summary>
		public Configs()
		{
            
		}
        
		public Configs ( string path )
		{
            XmlTextReader reader = new XmlTextReader ( path ) ;

			XmlDocument xdoc = new XmlDocument ( ) ;
            using ( reader ) xdoc.Load ( reader ) ;
            XmlNode configs = xdoc.SelectSingleNode ( "/configurations" ) ;
            
			WaitEnd = configs.Attributes["waitEndKey"] != null ?
					   Convert.ToBoolean ( configs.Attributes["waitEndKey"].Value )
                       : false ;
			XmlNodeList config_nodes = xdoc.SelectNodes ( "/configurations/configuration" );
			ArrayList config_list = new ArrayList ( ) ;
            
            Config config ;
            
			foreach ( XmlNode config_node in config_nodes )
			{
                config = new Config( config_node ) ;
				config_list.Add ( config ) ;
			}

			// Whatever the configurations printed (the version picker) is out before the job runs.
			System.Console.Out.Flush ( ) ;

			Items = (Config[])config_list.ToArray( typeof(Config) ) ;
        }
    }
}
