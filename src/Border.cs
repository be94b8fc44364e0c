/*
 * Plain data holders for group outlines: an Assembly chains indices into Borders.pieces with a
 * per-piece direction flag and summed pixel count, and a Border collects one group's assemblies.
 */
using System.Collections;

namespace Segmentation
{
	public class Assembly
	{						
		public int groupId;
		public ArrayList pieces;
		public ArrayList orientation;
		public bool external;

		public int length;

		public Assembly ( int groupId )
		{
			this.groupId = groupId;
			this.pieces = new ArrayList ();
			this.orientation = new ArrayList ();
			this.length = 0;
		}
	}

	public class Border
	{
		public int groupId;
		public ArrayList assemblies;
		public Border ( int groupId )
		{
			this.groupId = groupId;
			this.assemblies = new ArrayList ();
		}
		
	}
}
