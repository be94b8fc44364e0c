using System.Collections;

namespace Segmentation
{
public class Group {
	public int id;
	public ArrayList nodes;
	public float groupValue0, groupValue1, groupValue2;
	public int groupArea;
	public bool current;
	private int width, height;
	private int width0, height0;
	private Pyramid pyr;
}
}
