/*
 * Builds a segment from a list of pyramid nodes: the constructor walks each node down to its base
 * pixels, writes the group's id into the pyramid's per-pixel baseGroup array, and averages the
 * pixels' three colour channels into groupValue0..2. The id is the pyramid's group count at
 * construction time.
 */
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

	public Group(Pyramid pyr, ArrayList nodes){
		this.pyr = pyr;
		this.nodes = nodes;
		id = pyr.groups.Count;
		width = pyr.width;
		height = pyr.height;
		width0 = pyr.width0;
		height0 = pyr.height0;
		float[] sum = new float[3];
		groupArea = SetBaseGroup(sum);
		// With zero pixels the averages stay 0 and no division happens.
		if (groupArea > 0){
			groupValue0 = sum[0] / groupArea;
			groupValue1 = sum[1] / groupArea;
			groupValue2 = sum[2] / groupArea;
		}
	}

	/// <summary>
	/// Writes the id into baseGroup of the group's pixels, adds their colours to sum and returns their number
	/// </summary>
	public int SetBaseGroup(float[] sum){
		int area = 0;
		for (int i = 0; i < nodes.Count; i++)
			area += SetBaseGroup((int)nodes[i], sum);
		return area;
	}

	private int SetBaseGroup(int node, float[] sum){
		int area = 0;
		// Nodes numbered below width0*height0 count as base level, and their pixels are reached
		// through pyramidChild and then the baseSib chain until -1; higher nodes recurse over
		// their pyramidChild/pyramidSib chain and add up the child areas.
		if (node < width0 * height0){
			for (int p = pyr.pyramidChild[node]; p != -1; p = pyr.baseSib[p]){
				pyr.baseGroup[p] = id;
				sum[0] += pyr.baseValue[3 * p];
				sum[1] += pyr.baseValue[3 * p + 1];
				sum[2] += pyr.baseValue[3 * p + 2];
				area++;
			}
		}
		else{
			for (int child = pyr.pyramidChild[node]; child != -1; child = pyr.pyramidSib[child])
				area += SetBaseGroup(child, sum);
		}
		return area;
	}
}
}
