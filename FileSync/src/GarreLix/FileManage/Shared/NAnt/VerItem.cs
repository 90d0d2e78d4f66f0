/*
 * Groups folder names sharing one version string; CompareTo swaps its operands, so Sort orders
 * versions descending, case-insensitively, newest timestamps first.
 */
using System;
using System.Collections;

namespace GarreLix.FileManage.Shared.NAnt
{
	[Serializable]
	public class VerItem : IComparable
	{
		public string		version ;
		public ArrayList	folders ;
		
		public VerItem()
		{
			folders = new ArrayList ( ) ;
		}

		public int CompareTo(object o)
		{
			return new System.Collections.CaseInsensitiveComparer ( ).Compare ( ( ( VerItem )o ).version , version ) ;
		}
	}
}
