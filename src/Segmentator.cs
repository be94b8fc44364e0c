/*
 * Drives an interactive segmentation editor over a Pyramid, which MakePyramid must create before
 * any other call. Display coordinates are divided by scale to reach photo coordinates. Each edit
 * (Split, Merge, SetColor, Undo, Redo, UnSelect) leaves in newGroups the group ids to repaint.
 * UpdateImage then redraws only those through Fill, while SetImage redraws every current group.
 * When generateTutorial is set, Fill and SelectGroup also write one text line per boundary
 * assembly to tw.
 */
using System;
using System.Collections; 
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Segmentation
{

public class Segmentator {
	public System.Drawing.Bitmap photo;
	public System.Drawing.Bitmap image;
	private float scale;
	private Pyramid pyramid;
	public bool colors;
	public bool outlines;
	/// <summary>
	/// Repaint set shared between the edit methods and UpdateImage: the changed groups followed by
	/// their neighbour groups.
	/// </summary>
	private ArrayList newGroups;
	public bool generateTutorial;
	public TextWriter tw;
	/// <summary>
	/// Multiplies tutorial point coordinates before they are truncated to int; tw must be assigned
	/// whenever generateTutorial is true.
	/// </summary>
	public float stringScale;

	public Segmentator(Bitmap photo, float scale){
		this.photo = (Bitmap) photo.Clone();
		this.scale = scale;
		int width = photo.Width, height = photo.Height;
		// The drawing surface is the photo size times scale, rounded; for example, 800x600 at 0.5
		// gives 400x300.
		image = new Bitmap((int)Math.Round(width * scale),(int)Math.Round(height * scale),PixelFormat.Format24bppRgb);
		colors = true;
		outlines = false;
		newGroups = new ArrayList();
		generateTutorial = false;
	}

	public void MakePyramid(){
		// If either side exceeds 1024, 512 is passed; otherwise, if either side is under 256, the
		// larger side is passed (200x600 gives 600); every other size passes 512. A 2000x100 photo
		// takes the first branch.
		if (photo.Width > 1024 || photo.Height > 1024)
			pyramid = new Pyramid(photo,512,scale);
		else if (photo.Width < 256 || photo.Height < 256)
			pyramid = new Pyramid(photo,Math.Max(photo.Width,photo.Height),scale);
		else
			pyramid = new Pyramid(photo,512,scale);
	}

	public bool Undoable(){
		if (pyramid.currentRecord > 0){
			return true;
		}
		return false;
	}

	public bool Redoable(){
		if (pyramid.currentRecord < pyramid.records.Count - 1){
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the pyramid level of the restored render group's first node for a resolution record,
	/// and -1 otherwise.
	/// </summary>
	public int Undo(){
		// The index is read before pyramid.Undo so the record being undone can be inspected
		// afterwards.
		int oldRecord = pyramid.currentRecord;
		int oldLevel = -1;
		pyramid.Undo();

			// When it was 0 there was nothing to undo, and newGroups is left unchanged; record
			// types outside 0, 1, 3 and 4 also leave it unchanged.
			if (oldRecord > 0){
			Record recordToUpdate = (Record) pyramid.records[oldRecord];

			if ((recordToUpdate.type == 0) || (recordToUpdate.type == 1)) {
				//merge or split
				ArrayList neigh = pyramid.borders.NeighbourGroups(recordToUpdate.oldGroups);
				// Borders of the neighbours are rebuilt because their shared edges with the
				// restored groups change.
				pyramid.borders.SetBorders(neigh);

				//update selection and view
				newGroups = (ArrayList) recordToUpdate.oldGroups.Clone();
				for (int i = 0; i < neigh.Count; i++){
					int nId = (int) neigh[i];
					newGroups.Add(nId);
				}
			}
			else if (recordToUpdate.type == 3) {
				//new resolution
				newGroups.Clear();
				for (int i = 0; i < pyramid.groups.Count; i++){
					Group gr = (Group) pyramid.groups[i];
					if (gr.current)
						newGroups.Add(gr.id);
				}

				int renderGroupId = (int) recordToUpdate.oldGroups[0];
				Group renderGroup = (Group) pyramid.groups[renderGroupId];
				oldLevel = pyramid.builder.Level((int)renderGroup.nodes[0]);
			}
			else if (recordToUpdate.type == 4) {
				//manual segmentation
				newGroups.Clear();
				newGroups.Add(recordToUpdate.groupId);
			}
		}
		return oldLevel;
	}

	public int Redo(){
		// The record that Redo will apply is the one just after the current one; if it lies past
		// the end, nothing is inspected.
		int oldRecord = pyramid.currentRecord + 1;
		int oldLevel = -1;
		pyramid.Redo();

		if ( oldRecord < pyramid.records.Count ){
			Record recordToUpdate = (Record) pyramid.records[oldRecord];

			if ((recordToUpdate.type == 0) || (recordToUpdate.type == 1)) {
				//merge or split
				ArrayList neigh = pyramid.borders.NeighbourGroups(recordToUpdate.newGroups);
				pyramid.borders.SetBorders(neigh);

				newGroups = (ArrayList) recordToUpdate.newGroups.Clone();
				for (int i = 0; i < neigh.Count; i++){
					int nId = (int) neigh[i];
					newGroups.Add(nId);
				}
			}
			else if (recordToUpdate.type == 3) {
				//new resolution
				newGroups.Clear();
				for (int i = 0; i < pyramid.groups.Count; i++){
					Group gr = (Group) pyramid.groups[i];
					if (gr.current)
						newGroups.Add(gr.id);
				}

				int renderGroupId = (int) recordToUpdate.newGroups[0];
				Group renderGroup = (Group) pyramid.groups[renderGroupId];
				oldLevel = pyramid.builder.Level((int)renderGroup.nodes[0]);
			}
			else if (recordToUpdate.type == 4) {
				//manual segmentation
				newGroups.Clear();
				newGroups.Add(recordToUpdate.groupId);
			}
		}
		return oldLevel;
	}

		public Color GetColor(int x, int y){
			// Truncating division maps display to photo pixels; with scale 0.5, x=101 becomes 202.
			x = (int)(x/scale);
			y = (int)(y/scale);
			return pyramid.GetColor(x,y);
		}

		public void SetColor(Color color, int x, int y){
			x = (int)(x/scale);
			y = (int)(y/scale);
			pyramid.SetColor(color,x,y);
			// The group to repaint is taken from the newest record in the pyramid's list.
			int lastRecord = pyramid.records.Count - 1;
			Record record = (Record)pyramid.records[lastRecord];
			int newGroup = record.groupId;
			newGroups.Clear();
			newGroups.Add(newGroup);
		}

	/// <summary>
	/// Draws the selection outline straight onto image and leaves newGroups unchanged.
	/// </summary>
	public void Select(int x, int y){
		x = (int)(x/scale);
		y = (int)(y/scale);
		int groupId = pyramid.GetGroup(x,y);
		SelectGroup(groupId);
	}

	/// <summary>
	/// Puts the clicked group and its neighbours in the repaint set, so the next UpdateImage fills
	/// over the outline that Select drew.
	/// </summary>
	public void UnSelect(int x, int y){
		x = (int)(x/scale);
		y = (int)(y/scale);
		int groupId = pyramid.GetGroup(x,y);
		newGroups = new ArrayList();
		newGroups.Add(groupId);
		ArrayList neigh = pyramid.borders.NeighbourGroups(newGroups);
		for (int i = 0; i < neigh.Count; i++){
			groupId = (int) neigh[i];
			newGroups.Add(groupId);
		}
	}

	public void Split(int x, int y){
		x = (int)(x/scale);
		y = (int)(y/scale);
		pyramid.Split(x,y);

		int lastRecord = pyramid.records.Count - 1;
		Record record = (Record)pyramid.records[lastRecord];
		// Cloned so that appending neighbours does not alter the stored record.
		newGroups = (ArrayList) record.newGroups.Clone();
		// Neighbours are repainted too, since their borders touch the changed groups.
		ArrayList neigh = pyramid.borders.NeighbourGroups(newGroups);

		for (int i = 0; i < neigh.Count; i++){
			int nId = (int) neigh[i];
			newGroups.Add(nId);
		}
	}

	public void Merge(int x1, int y1, int x2, int y2){
		x1 = (int)(x1/scale);
		x2 = (int)(x2/scale);
		y1 = (int)(y1/scale);
		y2 = (int)(y2/scale);
		pyramid.Merge(x1,y1,x2,y2);

		int lastRecord = pyramid.records.Count - 1;
		Record record = (Record)pyramid.records[lastRecord];
		newGroups = (ArrayList) record.newGroups.Clone();
		ArrayList neigh = pyramid.borders.NeighbourGroups(newGroups);

		for (int i = 0; i < neigh.Count; i++){
			int nId = (int) neigh[i];
			newGroups.Add(nId);
		}
	}

	public void UpdateImage(){
		for (int i = 0; i < newGroups.Count; i++){
			int groupId = (int) newGroups[i];
			Group group = (Group) pyramid.groups[groupId];
			Fill(group.id);
		}
	}

	public int LevelCount(){
		return pyramid.levelCount;
	}

	public void SetLevel(int level){
		pyramid.SetLevel(level);
	}

	public void SetSmoothness(float factor){
		pyramid.Smooth(factor);
	}

	/// <summary>
	/// Clears to white, then fills each current group; groups is indexed by the border index i, so
	/// the two lists are expected to line up by id.
	/// </summary>
	public void SetImage(){
		Graphics gr = Graphics.FromImage(image);
		gr.Clear(Color.White);
		gr.Dispose();

		for (int i = 0; i < pyramid.borders.allBorders.Count; i++){
			Group group = (Group) pyramid.groups[i];
			if (group.current)
				Fill(i);
		}
	}

	public Bitmap GetImage(){
		return image;
	}

	/// <summary>
	/// Outlines every assembly of the group's border with a 2-pixel blue pen.
	/// </summary>
	private void SelectGroup(int groupId){
		//update image
		Graphics gr = Graphics.FromImage(image);

		//set color and pen
		Border border = (Border) pyramid.borders.allBorders[groupId];
		Color color = Color.Blue;
		Pen pen = new Pen(color,2);

		for (int i = 0; i < border.assemblies.Count; i++){
			//current assembly
			Assembly assembly = (Assembly) border.assemblies[i];
			//boundery polygon
			GraphicsPath polygon = new GraphicsPath();

			//for tutorial
			string s = "";
			Point lastSPoint = new Point(-1,-1);

			Point[] boundary;
			int boundaryLength = 0;
			// The first pass only sums piece lengths, so the point array can be allocated at its
			// exact size.
			for (int j = 0; j < assembly.pieces.Count; j++){
				BorderPiece piece = (BorderPiece) pyramid.borders.pieces[(int)assembly.pieces[j]];
				boundaryLength += piece.Length();
			}
			boundary = new Point[boundaryLength];

			int next = 0;
			for (int j = 0; j < assembly.pieces.Count; j++){
				BorderPiece piece = (BorderPiece) pyramid.borders.pieces[(int)assembly.pieces[j]];
				// Forward pieces contribute their right pixels in order; reversed pieces
				// contribute their left pixels from last to first, so consecutive pieces chain in
				// one direction.
				if ((bool) assembly.orientation[j]){
					for (int k = 0; k < piece.Length(); k++){
						Point tmp = piece.RightPixel(k);
						boundary[next] = tmp;

						//conditions for tutorial
						if (generateTutorial){
							// A point enters the tutorial string only when its scaled, truncated
							// coordinates differ from the last recorded point; at stringScale 0.5,
							// (4,4) followed by (5,5) both give (2,2), so the second is skipped.
							if (((int)(lastSPoint.X * stringScale) != (int)(tmp.X * stringScale)) || ((int)(lastSPoint.Y * stringScale) != (int)(tmp.Y * stringScale))){
								s = s + (int)(tmp.X * stringScale) + " " + (int)(tmp.Y * stringScale) + " ";
								lastSPoint = tmp;
							}
						}
						next++;
					}
				}
				else{
					for (int k = piece.Length()-1; k >= 0; k--){
						Point tmp = piece.LeftPixel(k);
						boundary[next] = tmp;

						// conditions for tutorial
						if (generateTutorial){
							if (((int)(lastSPoint.X * stringScale) != (int)(tmp.X * stringScale)) || ((int)(lastSPoint.Y * stringScale) != (int)(tmp.Y * stringScale))){
								s = s + (int)(tmp.X * stringScale) + " " + (int)(tmp.Y * stringScale) + " ";
								lastSPoint = tmp;
							}
						}
						next++;
					}
				}
			}

			// Degenerate boundaries become lines: one point gives a zero-length line, two points
			// give a segment, and four identical points (a single-pixel assembly) give a line; any
			// other length of three or more becomes a curve, and an empty boundary adds nothing.
			if (boundary.GetLength(0) == 1){
				polygon.AddLine(boundary[0],boundary[0]);
			}else if (boundary.GetLength(0) == 2) {
				polygon.AddLine(boundary[0],boundary[1]);
			}
			else if ((boundary.GetLength(0) == 4) && (boundary[0] == boundary[1]) && (boundary[1] == boundary[2]) && (boundary[2] == boundary[3]) ){
				polygon.AddLine(boundary[0],boundary[1]);
			}else if (boundary.GetLength(0) >= 2) {
				polygon.AddCurve(boundary);
			}

			//draw borders
			gr.DrawPath(pen,polygon);

			//printing for tutorial
			if (generateTutorial){
				tw.WriteLine("18 0 " + color.R + " " + color.G + " " + color.B + " 1 " + s);
			}
			polygon.Dispose();
		}
		pen.Dispose();
		gr.Dispose();
	}

	/// <summary>
	/// Paints one group from its border assemblies; external assemblies add area and the others cut
	/// holes.
	/// </summary>
	public void Fill(int groupId){
		//update image
		Graphics gr = Graphics.FromImage(image);

		//set color and pen
		Border border = (Border) pyramid.borders.allBorders[groupId];
		Group group = (Group) pyramid.groups[border.groupId];
		// The averaged channels are truncated to int; a group of zero area gets black.
		Color color = Color.FromArgb((int)group.groupValue0,(int)group.groupValue1,(int)group.groupValue2);

		//region - may contain holes
		Region groupRegion = new Region();
		Region holeRegion = new Region();
		groupRegion.MakeEmpty();
		holeRegion.MakeEmpty();

		//another boundary path - collects the boundaries of all assemblies
		GraphicsPath boundaryPath = new GraphicsPath();
		Pen pen = new Pen(color,1);
		Pen penBlack = new Pen(Color.Black,1);
		Brush brush = new SolidBrush(color);
		Brush brush2 = new SolidBrush(Color.White);

		for (int i = 0; i < border.assemblies.Count; i++){
			//current assembly
			Assembly assembly = (Assembly) border.assemblies[i];
			//boundery polygon
			GraphicsPath polygon = new GraphicsPath();

			//for tutorial
			string s = "";
			Point lastSPoint = new Point(-1,-1);

			Point[] boundary;
			int boundaryLength = 0;
			for (int j = 0; j < assembly.pieces.Count; j++){
				BorderPiece piece = (BorderPiece) pyramid.borders.pieces[(int)assembly.pieces[j]];
				boundaryLength += piece.Length();
			}
			boundary = new Point[boundaryLength];

			int next = 0;
			for (int j = 0; j < assembly.pieces.Count; j++){
				BorderPiece piece = (BorderPiece) pyramid.borders.pieces[(int)assembly.pieces[j]];
				if ((bool) assembly.orientation[j]){
					for (int k = 0; k < piece.Length(); k++){
						Point tmp = piece.RightPixel(k);
						boundary[next] = tmp;

						//conditions for tutorial
						if (generateTutorial){
							if (((int)(lastSPoint.X * stringScale) != (int)(tmp.X * stringScale)) || ((int)(lastSPoint.Y * stringScale) != (int)(tmp.Y * stringScale))){
								s = s + (int)(tmp.X * stringScale) + " " + (int)(tmp.Y * stringScale) + " ";
								lastSPoint = tmp;
							}
						}
						next++;
					}
				}
				else{
					for (int k = piece.Length()-1; k >= 0; k--){
						Point tmp = piece.LeftPixel(k);
						boundary[next] = tmp;

						// conditions for tutorial
						if (generateTutorial){
							if (((int)(lastSPoint.X * stringScale) != (int)(tmp.X * stringScale)) || ((int)(lastSPoint.Y * stringScale) != (int)(tmp.Y * stringScale))){
								s = s + (int)(tmp.X * stringScale) + " " + (int)(tmp.Y * stringScale) + " ";
								lastSPoint = tmp;
							}
						}
						next++;
					}
				}
			}

			if (boundary.GetLength(0) == 1){
				polygon.AddLine(boundary[0],boundary[0]);
				boundaryPath.AddLine(boundary[0],boundary[0]);
			}else if (boundary.GetLength(0) == 2) {
				polygon.AddLine(boundary[0],boundary[1]);
				boundaryPath.AddLine(boundary[0],boundary[1]);
			}
			else if ((boundary.GetLength(0) == 4) && (boundary[0] == boundary[1]) && (boundary[1] == boundary[2]) && (boundary[2] == boundary[3]) ){
				polygon.AddLine(boundary[0],boundary[1]);
				boundaryPath.AddLine(boundary[0],boundary[1]);
				// A single-pixel assembly becomes a 1x1 rectangle at that point, since a
				// degenerate line encloses no area.
				Region reg = new Region(new System.Drawing.Rectangle(boundary[0],new System.Drawing.Size(1,1)));
				if (assembly.external){
					groupRegion.Union(reg);
				}else{
					holeRegion.Union(reg);
				}
			}else if (boundary.GetLength(0) >= 2) {
				polygon.AddCurve(boundary);
				boundaryPath.AddCurve(boundary);
				// Closing the figure lets the Region enclose the curve's interior.
				polygon.CloseFigure();
				Region reg = new Region(polygon);
				if (assembly.external){
					groupRegion.Union(reg);
				}else{
					holeRegion.Union(reg);
				}
			}

			// Each assembly is closed as its own figure, so the outline does not join one assembly
			// to the next.
			boundaryPath.CloseFigure();

			if (generateTutorial){
				int ext = 0;
				if (assembly.external)
					ext = 1;
				// In fill mode the last assembly is written with code 16 and the earlier ones with
				// 15; outline mode writes 17 for all. The ext value is 1 for external assemblies.
				if (i == border.assemblies.Count - 1){
					if (outlines)
						tw.WriteLine("17 0 " + color.R + " " + color.G + " " + color.B + " " + ext + " " + s);
					else
						tw.WriteLine("16 0 " + color.R + " " + color.G + " " + color.B + " " + ext + " " + s);
				}else{
					if (outlines)
						tw.WriteLine("17 0 " + color.R + " " + color.G + " " + color.B + " " + ext + " " + s);
					else
						tw.WriteLine("15 0 " + color.R + " " + color.G + " " + color.B + " " + ext + " " + s);
				}
			}

			polygon.Dispose();
		}

		// Holes are removed only after all assemblies are collected, so a hole cuts through
		// whichever external area contains it.
		groupRegion.Exclude(holeRegion);

		// With colors on, the region is filled and its boundary stroked in the group colour;
		// outlines alone fill white; outlines then draw a black boundary on top of either mode.
		if (colors){
			//fill region
			gr.FillRegion(brush,groupRegion);
			gr.DrawPath(pen,boundaryPath);
		}
		if (outlines && !colors){
			//fill white
			gr.FillRegion(brush2,groupRegion);
		}
		if (outlines){
			//draw borders
			gr.DrawPath(penBlack,boundaryPath);
		}

		boundaryPath.Dispose();
		pen.Dispose();
		penBlack.Dispose();
		brush.Dispose();
		brush2.Dispose();
		groupRegion.Dispose();
		holeRegion.Dispose();

		gr.Dispose();
	}
}//class
}//namespace
