/*
 * Traces the outlines of pixel groups from the group id that pyr.baseGroup stores for each pixel.
 * SetVectors writes directed unit edges onto a (width + 1) by (height + 1) lattice of pixel
 * corners, summing codes 8, 4, 2 and 1 for edges that leave a corner rightward, upward, leftward
 * and downward. SetPieces follows and consumes those edges into BorderPiece chains, each
 * separating one pair of groups. SetBorders links each current group's pieces into Assembly rings
 * and marks each ring by its summed turning angle. Compute runs the three steps on the whole
 * image, while Compute(oldGroups, newGroups) redoes them only in a window around the old outlines
 * and then rebuilds the neighbours' borders.
 */
using System;
using System.Collections;
using System.Drawing;

namespace Segmentation
{
	public class Borders
	{
		/// <summary>
		/// Source of width, height, the group list indexed by id and baseGroup, which holds one
		/// group id per pixel, row-major, width * height entries.
		/// </summary>
		Pyramid pyr;

		int width, height;
		/// <summary>
		/// BorderPiece objects. Assembly.pieces holds indices into this list, and the partial
		/// Compute appends new pieces after the existing ones instead of replacing them.
		/// </summary>
		public ArrayList pieces; 
		/// <summary>
		/// One Border per group, read back elsewhere as allBorders[g.id].
		/// </summary>
		public ArrayList allBorders;
		/// <summary>
		/// Corner lattice: corner (x, y) sits at x + y * (width + 1). Its value is the sum of the
		/// codes of the edges still leaving it (8 right, 4 up to y - 1, 2 left, 1 down to y + 1).
		/// SetPieces subtracts an edge's code once it has traced that edge.
		/// </summary>
		short[] vectorField;
		/// <summary>
		/// Both pointers are copied inside Compute's fixed blocks and only address pinned memory
		/// while those blocks run, so SetVectors and SetPieces must be called from there.
		/// </summary>
		unsafe short * vectorFieldPointer;
		unsafe int * baseGroupPointer;
	
		public float factor;

    
		public Borders ( Pyramid pyr )
		{
			this.pyr = pyr;
			width = pyr.width;
			height = pyr.height;
			pieces = new ArrayList ();
			allBorders = new ArrayList ();

			// One more column and row than there are pixels: a 3 x 2 image gives 4 * 3 = 12
			// corners.
			vectorField = new short [( width + 1 ) * ( height + 1 )];

			factor = 0;
		}

		/// <summary>
		/// Full rebuild. Every corner is zeroed, edges are added for the whole image, traced into
		/// pieces, then linked into borders. Each step reads what the previous one wrote, so the
		/// order cannot change.
		/// </summary>
		unsafe public void Compute ()
		{
			fixed ( int * baseGroupPtr = pyr.baseGroup )
			{
				fixed ( short * vectorFieldPtr = vectorField )
				{
					baseGroupPointer = baseGroupPtr;
					vectorFieldPointer = vectorFieldPtr;

					short * vectorFieldRunner = vectorFieldPtr;

					for ( int i = 0; i < ( width + 1 ) * ( height + 1 ); i++ )
					{
						*vectorFieldRunner = 0;
						vectorFieldRunner += 1;
					}

					SetVectors ();
					SetPieces ();
					SetBorders ();
				}
			}			
		}

		/// <summary>
		/// Incremental rebuild after groups changed. The outlines of oldGroups bound the area whose
		/// edges can differ, so only that window is cleared and retraced. Pieces are kept for
		/// newGroups, and the borders of newGroups and of every group touching them are rebuilt.
		/// </summary>
		unsafe public void Compute ( ArrayList oldGroups, ArrayList newGroups )
		{
			// The box starts inverted so the first point sets every side. With no old groups it
			// stays inverted, and for any image at least two pixels wide no corner is cleared.
			int left = width;
			int right = 0;
			int top = height;
			int bottom = 0;

			for ( int gIndex = 0; gIndex < oldGroups.Count; gIndex++ )
			{
				int gId = ( int ) oldGroups [gIndex];
				Group g = ( Group ) pyr.groups [gId];
				// The previous outline is read through pyr.borders by group id. Piece pixels are
				// lattice corners, so the box is in corner coordinates.
				Border oldBorder = ( Border ) pyr.borders.allBorders [g.id];

				for ( int ass = 0; ass < oldBorder.assemblies.Count; ass++ )
				{
					Assembly assembly = ( Assembly ) oldBorder.assemblies [ass];

					for ( int p = 0; p < assembly.pieces.Count; p++ )
					{
						BorderPiece piece = ( BorderPiece ) pyr.borders.pieces [( int ) assembly.pieces [p]];

						for ( int px = 0; px < piece.pixels.Count; px++ )
						{
							Point pixel = ( Point ) piece.pixels [px];

							if ( pixel.X < left ) left = pixel.X;
							if ( pixel.X > right ) right = pixel.X;
							if ( pixel.Y < top ) top = pixel.Y;
							if ( pixel.Y > bottom ) bottom = pixel.Y;

						}
					}
				}
			}

			fixed ( int * baseGroupPtr = pyr.baseGroup )
			{
				fixed ( short * vectorFieldPtr = vectorField )
				{
					vectorFieldPointer = vectorFieldPtr;
					baseGroupPointer = baseGroupPtr;

					short * vectorFieldRunner = vectorFieldPtr;

					// The box grows by one corner on each side, clamped to the lattice. With top =
					// 0 and bottom = height, rows 0 through height are cleared.
					int topChanged = top - 1;
					if ( topChanged < 0 ) topChanged = 0;

					int leftChanged = left - 1;
					if ( leftChanged < 0 ) leftChanged = 0;

					int bottomChanged = bottom + 1;
					if ( bottomChanged > height + 1 ) bottomChanged = height + 1;

					int rightChanged = right + 1;
					if ( rightChanged > width + 1 ) rightChanged = width + 1;

					// Zeroes the same window that SetVectors and SetPieces recompute below.
					// Corners outside it keep their codes from the earlier run.
					for ( int j = topChanged; j < bottomChanged; j++ )
					{
						vectorFieldRunner = vectorFieldPtr + j * ( width + 1 ) + leftChanged;
						for ( int i = leftChanged; i < rightChanged; i++ )
						{
							*vectorFieldRunner = 0;
							vectorFieldRunner += 1;
						}
					}

					// Codes must be rebuilt before pieces are traced, and pieces must exist before
					// borders are linked.
					SetVectors ( left, right, top, bottom );
					SetPieces ( newGroups, left, right, top, bottom );
					SetBorders ( newGroups );
					
					// Groups across the new groups' pieces share edges with them, so their borders
					// are rebuilt too.
					ArrayList neighbours = NeighbourGroups ( newGroups );
					SetBorders ( neighbours );
				}
			}	
		}

		/// <summary>
		/// Collects, without duplicates, every group id found across a piece in the given groups'
		/// borders, skipping -1. The result can include ids from the input list when two of them
		/// touch. For example, if group 3's pieces have 5 and -1 across them, only 5 is added.
		/// </summary>
		public ArrayList NeighbourGroups ( ArrayList groups )
		{
			ArrayList neighbours = new ArrayList ();

			for ( int gIndex = 0; gIndex < groups.Count; gIndex++ )
			{
				int gId = ( int ) groups [gIndex];
				Group g = ( Group ) pyr.groups [gId];
				Border b = ( Border ) this.allBorders [g.id];

				for ( int ass = 0; ass < b.assemblies.Count; ass++ )
				{
					Assembly assmbl = ( Assembly ) b.assemblies [ass];

					for ( int p = 0; p < assmbl.pieces.Count; p++ )
					{
						BorderPiece piece = ( BorderPiece ) pieces [( int ) assmbl.pieces [p]];

						if ( piece.leftGroupId == g.id && piece.rightGroupId != -1 && ( !neighbours.Contains ( piece.rightGroupId ) ) )
						{
							neighbours.Add ( piece.rightGroupId );
						}
						if ( piece.rightGroupId == g.id && piece.leftGroupId != -1 && ( !neighbours.Contains ( piece.leftGroupId ) ) )
						{
							neighbours.Add ( piece.leftGroupId );
						}
					}
				}
			}
			return neighbours;
		}

		/// <summary>
		/// Rebuilds the Border of each current group in the list. It scans the whole pieces list
		/// for that group's pieces, chains them into rings the same way as SetBorders(), and stores
		/// the result in the group's allBorders slot.
		/// </summary>
		public void SetBorders ( ArrayList groups )
		{
			for ( int k = 0; k < groups.Count; k++ )
			{
				int index = ( int ) groups [k];
				Group g = ( Group ) pyr.groups [index];
				if ( g.current )
				{
					Border border = new Border ( g.id );
					
					ArrayList piecesIndices = new ArrayList ();  

					for ( int i = 0; i < pieces.Count; i++ )
					{
						BorderPiece piece = ( BorderPiece ) pieces [i];
						//_Wir wollen keine Pieces mit einer outdated Nachbn
						if ( piece.leftGroupId != -1 )
						{
							Group gr = ( Group ) pyr.groups [piece.leftGroupId];
							if ( !gr.current )
							{
								continue;
							}
						}
						if ( piece.rightGroupId != -1 )
						{
							Group gr = ( Group ) pyr.groups [piece.rightGroupId];
							if ( !gr.current )
							{
								continue;
							}
						}

						// Only pieces whose sides are both current groups or -1 get this far.
						if ( piece.rightGroupId == g.id || piece.leftGroupId == g.id )
						{
							piecesIndices.Add ( i );
						}
					}

					// The first remaining index is removed and i is decremented below, so i is 0
					// at the top of every pass. Each remaining piece either seeds a new assembly
					// or has already been absorbed into an earlier one.
					for ( int i = 0; i < piecesIndices.Count; i++ )
					{
						
						int p = ( int ) piecesIndices [i];
						
						Assembly assembly = new Assembly ( g.id );		

						int totalAngle = 0;
						
						assembly.pieces.Add ( p );
						
						BorderPiece piece = ( BorderPiece ) pieces [p];
						//_represent the piece as actual vector ( so as to make believe that the group is local left group)							

						//_edgeChain
						
						assembly.length += piece.pixels.Count;
						
						Point end = new Point (-1, -1);
						Point end1 = new Point (-1, -1);
						

						Point other = new Point (-1, -1);
						Point other1 = new Point (-1, -1);


						// Orientation true walks the piece from pixels[0] to its last pixel and
						// adds its angle; false walks it backwards and subtracts the angle. other
						// and other1 are the ring's start and the point after it; end and end1 are
						// the current tail and the point before it. Each piece needs at least two
						// pixels for these reads.
						if ( piece.rightGroupId == g.id )
						{
							assembly.orientation.Add ( true );
							totalAngle += piece.angle;
							
							other = ( Point ) piece.pixels [0];
							other1 = ( Point ) piece.pixels [1];
							
							end = ( Point ) piece.pixels [piece.pixels.Count - 1];
							end1 = ( Point ) piece.pixels [piece.pixels.Count - 2];
						}//_by default ( i.e. when leftGroup is the local left group )							
						else
						{
							assembly.orientation.Add ( false );
							totalAngle -= piece.angle;
							
							other = ( Point ) piece.pixels [piece.pixels.Count - 1];
							other1 = ( Point ) piece.pixels [piece.pixels.Count - 2];
							
							end = ( Point ) piece.pixels [0];
							end1 = ( Point ) piece.pixels [1];
						}
						
						piecesIndices.RemoveAt ( i );
						i--;
						// Limits linking to 500 passes over the remaining pieces, so a chain that
						// never returns to other still stops. Such an open chain is kept as an
						// assembly.
						int leftOver = 0;//_termination
						while ( end != other && leftOver < 500 )
						{
							leftOver++;
							
							for ( int j = 0; j < piecesIndices.Count; j++ )
							{
								int x = ( int ) piecesIndices [j];
								BorderPiece curPiece = ( BorderPiece ) pieces [x];

								// A piece continues the chain when, read in its own direction, it
								// starts where the tail ends. Angle adds the turn at the joint.
								if ( ( curPiece.rightGroupId == g.id ) && ( end == ( Point ) curPiece.pixels [0] ) )
								{
									assembly.pieces.Add ( x );								
									assembly.orientation.Add ( true );
									
									assembly.length += curPiece.pixels.Count;

									totalAngle += curPiece.angle;

									totalAngle += this.Angle ( end1, end, ( Point ) curPiece.pixels [1] );

									// The j-- below keeps the scan from skipping the element that
									// moved into slot j, so several pieces can be linked in one
									// pass.
									piecesIndices.RemoveAt ( j );

									end = ( Point ) curPiece.pixels [curPiece.pixels.Count - 1];
									end1 = ( Point ) curPiece.pixels [curPiece.pixels.Count - 2];
									if ( end == other )//_closing the ring
									{
										// Adds the turn from the last piece back into the first
										// one, so a closed ring also counts its starting corner.
										totalAngle += this.Angle ( end1, end, other1 );
									}

									j--;
								}
								else if ( ( curPiece.leftGroupId == g.id ) && ( end == ( Point ) curPiece.pixels [curPiece.pixels.Count - 1] ) )
								{
									assembly.pieces.Add ( x );						
									assembly.orientation.Add ( false );
									
									assembly.length += curPiece.pixels.Count;
									totalAngle -= curPiece.angle;

									totalAngle += this.Angle ( end1, end, ( Point ) curPiece.pixels [curPiece.pixels.Count - 2] );

									piecesIndices.RemoveAt ( j );

									end = ( Point ) curPiece.pixels [0];
									end1 = ( Point ) curPiece.pixels [1];
									if ( end == other )//_closing the ring
									{
										totalAngle += this.Angle ( end1, end, other1 );
									}
									
									j--;
								}
							}
						}
						
						//totalAngle THIS is the determining factor to decide if a polygon is external or internal
						//will depend on the order of processing of groups and polygons ( but as long as we have a well defined ordering this wont be a problem )

						if ( totalAngle > 0 ) assembly.external = true;
						else assembly.external = false;

						border.assemblies.Add ( assembly );
						
					}

					// A group id at or past the current count is appended; otherwise the group's
					// existing Border is replaced.
					if ( g.id >= allBorders.Count )
					{
						allBorders.Add ( border );
					}
					else
					{
						allBorders [g.id] = border;
					}
				}
			}
		}
		/// <summary>
		/// Builds a Border for every current group, in pyr.groups order, and appends it to
		/// allBorders. Each piece is first filed under both of its group ids (including -1), so a
		/// group scans only its own pieces instead of the whole list.
		/// </summary>
		public  void SetBorders ()
		{
			//_indices of the pieces of each group, so that a group looks only at its own pieces
			Hashtable groupPieces = new Hashtable ();
			for ( int i = 0; i < pieces.Count; i++ )
			{
				BorderPiece piece = ( BorderPiece ) pieces [i];
				foreach ( int id in new int [] { piece.leftGroupId, piece.rightGroupId } )
				{
					if ( groupPieces [id] == null ) groupPieces [id] = new ArrayList ();
					( ( ArrayList ) groupPieces [id] ).Add ( i );
				}
			}

			for ( int index = 0; index < pyr.groups.Count; index++ )
			{
				Group g = ( Group ) pyr.groups [index];
				if ( g.current )
				{
					Border border = new Border ( g.id );
					
					ArrayList piecesIndices = new ArrayList ();  
					// A group with no pieces gets an empty list and therefore a Border with no
					// assemblies.
					ArrayList ownPieces = groupPieces [g.id] == null ? new ArrayList () : ( ArrayList ) groupPieces [g.id];

					foreach ( int i in ownPieces )
					{
						BorderPiece piece = ( BorderPiece ) pieces [i];
						//_Wir wollen keine Pieces mit einer outdated Nachbn
						if ( piece.leftGroupId != -1 )
						{
							Group gr = ( Group ) pyr.groups [piece.leftGroupId];
							if ( !gr.current )
							{
								continue;
							}
						}
						if ( piece.rightGroupId != -1 )
						{
							Group gr = ( Group ) pyr.groups [piece.rightGroupId];
							if ( !gr.current )
							{
								continue;
							}
						}

						if ( piece.rightGroupId == g.id || piece.leftGroupId == g.id )
						{
							piecesIndices.Add ( i );
						}
					}

					// Rings are built by repeated linking. The first remaining piece seeds an
					// assembly, then the remaining pieces are scanned for one that starts at the
					// chain's tail, until the tail reaches the seed's start point.
					for ( int i = 0; i < piecesIndices.Count; i++ )
					{
						int p = ( int ) piecesIndices [i];

						Assembly assembly = new Assembly ( g.id );		

						int totalAngle = 0;

						assembly.pieces.Add ( p );

						BorderPiece piece = ( BorderPiece ) pieces [p];
						//_represent the piece as actual vector ( so as to make believe that the group is local left group)							

						//_edgeChain

						assembly.length += piece.pixels.Count;

						Point end = new Point (-1, -1);
						Point end1 = new Point (-1, -1);
						

						Point other = new Point (-1, -1);
						Point other1 = new Point (-1, -1);


						// When the group is the piece's right group the piece is read forward;
						// otherwise it is read reversed and its angle is negated. This makes every
						// piece in a ring run the same way around the group.
						if ( piece.rightGroupId == g.id )
						{
							assembly.orientation.Add ( true );
							totalAngle += piece.angle;

							other = ( Point ) piece.pixels [0];
							other1 = ( Point ) piece.pixels [1];

							end = ( Point ) piece.pixels [piece.pixels.Count - 1];
							end1 = ( Point ) piece.pixels [piece.pixels.Count - 2];
						}//_by default ( i.e. when leftGroup is the local left group )							
						else
						{
							assembly.orientation.Add ( false );
							totalAngle -= piece.angle;

							other = ( Point ) piece.pixels [piece.pixels.Count - 1];
							other1 = ( Point ) piece.pixels [piece.pixels.Count - 2];

							end = ( Point ) piece.pixels [0];
							end1 = ( Point ) piece.pixels [1];
						}
						
						piecesIndices.RemoveAt ( i );
						i--;
						int leftOver = 0;//_termination
						// The 500-pass cap ends chains whose tail never meets other, for example
						// when a linking piece was filtered out above.
						while ( end != other && leftOver < 500 )
						{
							leftOver++;

							for ( int j = 0; j < piecesIndices.Count; j++ )
							{
								int x = ( int ) piecesIndices [j];
								BorderPiece curPiece = ( BorderPiece ) pieces [x];

								if ( ( curPiece.rightGroupId == g.id ) && ( end == ( Point ) curPiece.pixels [0] ) )
								{
									assembly.pieces.Add ( x );								
									assembly.orientation.Add ( true );

									assembly.length += curPiece.pixels.Count;

									totalAngle += curPiece.angle;

									// Turn at the joint between the tail and the new piece. For
									// example, a tail moving right followed by a piece moving down
									// adds +90.
									totalAngle += this.Angle ( end1, end, ( Point ) curPiece.pixels [1] );

									piecesIndices.RemoveAt ( j );

									end = ( Point ) curPiece.pixels [curPiece.pixels.Count - 1];
									end1 = ( Point ) curPiece.pixels [curPiece.pixels.Count - 2];
									if ( end == other )//_closing the ring
									{
										totalAngle += this.Angle ( end1, end, other1 );
									}

									// Stays on slot j, which now holds the next index after the
									// RemoveAt.
									j--;
								}
								else if ( ( curPiece.leftGroupId == g.id ) && ( end == ( Point ) curPiece.pixels [curPiece.pixels.Count - 1] ) )
								{
									assembly.pieces.Add ( x );						
									assembly.orientation.Add ( false );

									assembly.length += curPiece.pixels.Count;
									totalAngle -= curPiece.angle;

									// For a reversed piece, the step after the joint runs toward
									// its second-to-last pixel.
									totalAngle += this.Angle ( end1, end, ( Point ) curPiece.pixels [curPiece.pixels.Count - 2] );

									piecesIndices.RemoveAt ( j );

									end = ( Point ) curPiece.pixels [0];
									end1 = ( Point ) curPiece.pixels [1];
									if ( end == other )//_closing the ring
									{
										totalAngle += this.Angle ( end1, end, other1 );
									}

									j--;
								}
							}
						}

						//totalAngle THIS is the determining factor to decide if a polygon is external or internal
						//will depend on the order of processing of groups and polygons ( but as long as we have a well defined ordering this wont be a problem )

						if ( totalAngle > 0 ) assembly.external = true;
						else assembly.external = false;

						border.assemblies.Add ( assembly );
						
					}

					// Appended rather than indexed by id, so the list follows pyr.groups order and
					// holds current groups only.
					allBorders.Add ( border );
				}
			}
		}

		/// <summary>
		/// Returns the turn at pt2 between the unit steps pt1→pt2 and pt2→pt3 in image coordinates,
		/// where y grows downward. Straight is 0, a reversal is 180, a clockwise turn on screen is
		/// +90 and a counter-clockwise turn is -90. For example, (0,0),(1,0),(1,1) goes right then
		/// down and gives +90. Steps that are not unit axis steps give 0.
		/// </summary>
		private int Angle ( Point pt1, Point pt2, Point pt3 )
		{
			Point v1 = new Point ( pt2.X - pt1.X, pt2.Y - pt1.Y );
			Point v2 = new Point ( pt3.X - pt2.X, pt3.Y - pt2.Y );

			int angle = 0;
			
			if ( v1.X == 1 )
			{
				if ( v2.X == 1 ) angle = 0; else if ( v2.X == -1 ) angle = 180;
				else if ( v2.Y == 1 ) angle = 90;
				else if ( v2.Y == -1 ) angle = -90;
			}
			else if ( v1.X == -1 )
			{
				if ( v2.X == 1 ) angle = 180; else if ( v2.X == -1 ) angle = 0;
				else if ( v2.Y == 1 ) angle = -90;
				else if ( v2.Y == -1 ) angle = 90;
			}
			else if ( v1.Y == 1 )
			{
				if ( v2.X == 1 ) angle = -90; else if ( v2.X == -1 ) angle = 90;
				else if ( v2.Y == 1 ) angle = 0;
				else if ( v2.Y == -1 ) angle = 180;
			}
			else if ( v1.Y == -1 )
			{
				if ( v2.X == 1 ) angle = 90; else if ( v2.X == -1 ) angle = -90;
				else if ( v2.Y == 1 ) angle = 180;
				else if ( v2.Y == -1 ) angle = 0;
			}

			return angle;
		}
		/// <summary>
		/// Retraces pieces from the corners of the changed window, as SetPieces() does. It only
		/// consumes edges whose two ends lie inside the window, and it only keeps pieces that touch
		/// one of the given groups.
		/// </summary>
		unsafe public void SetPieces ( ArrayList groups, int left, int right, int top, int bottom )
		{
			Vector vector;
			Vector cur = new Vector ();
			Vector prev;

			BorderPiece piece;

			short * fieldRunner = vectorFieldPointer;

			// Uses the same clamped window that Compute cleared, so only freshly rebuilt codes are
			// consumed.
			int topChanged = top - 1;
			if ( topChanged < 0 ) topChanged = 0;

			int leftChanged = left - 1;
			if ( leftChanged < 0 ) leftChanged = 0;

			int bottomChanged = bottom + 1;
			if ( bottomChanged > height + 1 ) bottomChanged = height + 1;

			int rightChanged = right + 1;
			if ( rightChanged > width + 1 ) rightChanged = width + 1;

			for ( int j = topChanged; j < bottomChanged; j++ )
			{
				fieldRunner = vectorFieldPointer + j * ( width + 1 ) + leftChanged;
				int i = leftChanged;
				while ( i < rightChanged )
				{
					// The highest code left at the corner chooses the starting edge: 8 right, 4
					// up, 2 left, 1 down.
					if ( *fieldRunner > 0 )
					{
						if ( *fieldRunner >= 8 )
							cur = new Vector ( new Point ( i, j ), new Point ( i + 1, j ), baseGroupPointer, width, height, false );
						else if ( *fieldRunner >= 4 )
							cur = new Vector ( new Point ( i, j ), new Point ( i, j - 1 ), baseGroupPointer, width, height, false );
						else if ( *fieldRunner >= 2 )
							cur = new Vector ( new Point ( i, j ), new Point ( i - 1, j ), baseGroupPointer, width, height, false );
						else if ( *fieldRunner >= 1 )
							cur = new Vector ( new Point ( i, j ), new Point ( i, j + 1 ), baseGroupPointer, width, height, false );
                    
						vector = cur;
						while ( ( !cur.Joins ( vector ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
						{
							prev = PrevVector ( vector );
							if ( ( prev.leftGroup != cur.leftGroup ) || ( prev.leftGroup == prev.rightGroup ) )
							{
								break;
							}
							vector = prev;
						}

						if ( ( cur.Joins ( vector ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
						{
							short v = *( vectorFieldPointer + vector.coords [0].X + vector.coords [0].Y * ( width + 1 ) );
							if ( ( v == 5 ) || ( v == 10 ) )
							{
								Point v1 = new Point ( 2 * vector.coords [0].X - vector.coords [1].X, 2 * vector.coords [0].Y - vector.coords [1].Y );
								Vector extensionV = new Vector ( vector.coords [0], v1, baseGroupPointer, width, height, false );

								if ( ( extensionV.leftGroup == vector.leftGroup ) && ( extensionV.rightGroup == vector.rightGroup ) )
								{
									prev = PrevVector ( vector );
									if ( prev.coords [0] != cur.coords [0] )
									{
										cur = prev;
										vector = cur;
										while ( ( !cur.Joins ( vector ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
										{
											prev = PrevVector ( vector );
											if ( ( prev.leftGroup != cur.leftGroup ) || ( prev.leftGroup == prev.rightGroup ) )
											{
												break;
											}
											vector = prev;
										}
									}
								}
							}
						}

						cur = vector;
						piece = new BorderPiece ( vector.rightGroup, vector.leftGroup, width, height );
						piece.pixels.Add ( vector.coords [0] );

						while ( ( !vector.Joins ( cur ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
						{
							piece.pixels.Add ( vector.coords [1] );
							piece.angle += vector.turnAngle;

							// Edges outside the window were neither cleared nor rebuilt, so their
							// codes are left unchanged even when the trace runs through them.
							if ( ( vector.coords [0].X >= leftChanged ) && ( vector.coords [0].X < rightChanged ) && ( vector.coords [0].Y >= topChanged ) && ( vector.coords [0].Y < bottomChanged ) && ( vector.coords [1].X >= leftChanged ) && ( vector.coords [1].X < rightChanged ) && ( vector.coords [1].Y >= topChanged ) && ( vector.coords [1].Y < bottomChanged ) )
							{
								short * val = ( vectorFieldPointer + vector.coords [0].X + vector.coords [0].Y * ( width + 1 ) );
								*val = ( short ) ( *( val ) - vector.code );
							}

							vector = NextVector ( vector );
						}

						if ( ( vector.Joins ( cur ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
						{							
							piece.pixels.Add ( vector.coords [1] );
							if ( ( vector.coords [0].X >= leftChanged ) && ( vector.coords [0].X < rightChanged ) && ( vector.coords [0].Y >= topChanged ) && ( vector.coords [0].Y < bottomChanged ) && ( vector.coords [1].X >= leftChanged ) && ( vector.coords [1].X < rightChanged ) && ( vector.coords [1].Y >= topChanged ) && ( vector.coords [1].Y < bottomChanged ) )
							{
								short * val = vectorFieldPointer + vector.coords [0].X + vector.coords [0].Y * ( width + 1 );
								*val = ( short ) ( *( val ) - vector.code );
							}
						}

						//_only add, if the piece contains any group id from the passed array
						for ( int gIndex = 0; gIndex < groups.Count; gIndex++ )
						{
							// Pieces that touch no listed group have still consumed their window
							// edges; they are simply not stored.
							int gId = ( int ) groups [gIndex];
							Group g = ( Group ) pyr.groups [gId];
							if ( ( piece.leftGroupId == g.id ) || ( piece.rightGroupId == g.id ) )
							{
								pieces.Add ( piece );
								break;
							}
						}
						// The scan stays on the same corner while edges still leave it, so a
						// corner with two outgoing edges yields two pieces.
						if ( *fieldRunner <= 0 )
						{
							i++;
							fieldRunner += 1;
						}
						
						
					}
					else
					{
						i++;
						fieldRunner += 1;
					}

				}

			}
		}
		/// <summary>
		/// Scans every corner in row-major order and turns each run of edges into a BorderPiece. It
		/// first walks backwards to where the run starts, then forward, recording corners and
		/// consuming their codes.
		/// </summary>
		unsafe public void SetPieces ()
		{
			Vector vector;
			Vector cur = new Vector ();
			Vector prev;

			BorderPiece piece;

			short * fieldRunner = vectorFieldPointer;

			int i = 0;
			while ( i < ( width + 1 ) * ( height + 1 ) )
			{
				if ( *fieldRunner > 0 )
				{
					// Converts the flat index to a corner. With width 3, i = 9 gives x = 9 % 4 = 1
					// and y = 9 / 4 = 2.
					int x = i % ( width + 1 );
					int y = i / ( width + 1 );
					if ( *fieldRunner >= 8 )
						cur = new Vector ( new Point ( x, y ), new Point ( x + 1, y ), baseGroupPointer, width, height, false );
					else if ( *fieldRunner >= 4 )
						cur = new Vector ( new Point ( x, y ), new Point ( x, y - 1 ), baseGroupPointer, width, height, false );
					else if ( *fieldRunner >= 2 )
						cur = new Vector ( new Point ( x, y ), new Point ( x - 1, y ), baseGroupPointer, width, height, false );
					else if ( *fieldRunner >= 1 )
						cur = new Vector ( new Point ( x, y ), new Point ( x, y + 1 ), baseGroupPointer, width, height, false );
                    
					vector = cur;
					// Walks back with PrevVector while the previous edge has the same left group
					// and differing sides. On a closed ring, Joins stops the walk once it comes
					// around to cur.
					while ( ( !cur.Joins ( vector ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
					{
						prev = PrevVector ( vector );
						if ( ( prev.leftGroup != cur.leftGroup ) || ( prev.leftGroup == prev.rightGroup ) )
						{
							break;
						}
						vector = prev;
					}
					
					// On a closed ring whose start corner holds 5 (up + down) or 10 (right +
					// left), two edges leave that corner in opposite directions. If the edge
					// leaving it opposite to the ring's first edge separates the same two groups,
					// the start moves one edge back and the backward walk is rerun from there.
					if ( ( cur.Joins ( vector ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
					{
						short v = *( vectorFieldPointer + vector.coords [0].X + vector.coords [0].Y * ( width + 1 ) );
						if ( ( v == 5 ) || ( v == 10 ) )
						{
							Point v1 = new Point ( 2 * vector.coords [0].X - vector.coords [1].X, 2 * vector.coords [0].Y - vector.coords [1].Y );
							Vector extensionV = new Vector ( vector.coords [0], v1, baseGroupPointer, width, height, false );

							if ( ( extensionV.leftGroup == vector.leftGroup ) && ( extensionV.rightGroup == vector.rightGroup ) )
							{
								prev = PrevVector ( vector );
								if ( prev.coords [0] != cur.coords [0] )
								{
									cur = prev;
									vector = cur;
									while ( ( !cur.Joins ( vector ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
									{
										prev = PrevVector ( vector );
										if ( ( prev.leftGroup != cur.leftGroup ) || ( prev.leftGroup == prev.rightGroup ) )
										{
											break;
										}
										vector = prev;
									}
								}
							}
						}
					}

					// cur now marks the piece's first edge, so the forward walk can tell when a
					// ring closes.
					cur = vector;
					piece = new BorderPiece ( vector.rightGroup, vector.leftGroup, width, height );
					piece.pixels.Add ( vector.coords [0] );

					// Each step appends the edge's end corner and subtracts the edge's code from
					// its start corner, so the scan never starts from that edge again. It also
					// adds the edge's turn (-90, 0 or +90 from NextVector) to the piece's angle.
					while ( ( !vector.Joins ( cur ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
					{
						piece.pixels.Add ( vector.coords [1] );
						
						short * val = ( vectorFieldPointer + vector.coords [0].X + vector.coords [0].Y * ( width + 1 ) );
						*val = ( short ) ( *( val ) - vector.code );
						piece.angle += vector.turnAngle;
                    
						vector = NextVector ( vector );
					}
					
					// When the walk closed a ring, the loop condition stopped before the last
					// edge, so that edge is recorded and consumed here.
					if ( ( vector.Joins ( cur ) ) && ( ( vector.leftGroup == cur.leftGroup ) && ( vector.leftGroup != vector.rightGroup ) ) )
					{
						piece.pixels.Add ( vector.coords [1] );
						
						short * val = vectorFieldPointer + vector.coords [0].X + vector.coords [0].Y * ( width + 1 );
						*val = ( short ) ( *( val ) - vector.code );
					}

					pieces.Add ( piece );

					if ( *fieldRunner <= 0 )
					{
						i++;
						fieldRunner += 1;
					}
                    
				}
				else
				{
					i++;
					fieldRunner += 1;
				}
			}
		}
		/// <summary>
		/// Adds edge codes for the pixels from (left - 1, top - 1) to (right - 1, bottom - 1). An
		/// index of -1 stands for the frame row or column outside the image and is handled without
		/// reading baseGroup. The last column and last row force the right and bottom frame edges.
		/// </summary>
		unsafe public void SetVectors ( int left, int right, int top, int bottom )
		{
			int* q = baseGroupPointer;
			int* s = baseGroupPointer + 1;
			int* u = ( baseGroupPointer + width );

			// Clamped to -1 rather than 0, so windows touching the top or left side also rebuild
			// the frame edges there.
			int topChanged = top - 1;
			if ( topChanged < -1 ) topChanged = -1;

			int leftChanged = left - 1;
			if ( leftChanged < -1 ) leftChanged = -1;

			int bottomChanged = bottom;
			if ( bottomChanged > height ) bottomChanged = height;

			int rightChanged = right;
			if ( rightChanged > width ) rightChanged = width;

			for ( int j = topChanged; j < bottomChanged; j++ )
			{
				// q is the pixel, s the pixel to its right and u the pixel below. The pointers are
				// reset on every row because the window does not span whole rows.
				q = baseGroupPointer + j * width + leftChanged;
				s = baseGroupPointer + j * width + 1 + leftChanged;
				u = ( baseGroupPointer + ( j + 1 ) * width ) + leftChanged;

				for ( int i = leftChanged; i < rightChanged; i++ )
				{
					//	   word segment	|	+8
					//		+4			+1
					//		|	+2	|	
					//_border piece ( +2 )
					//+1
					
					if ( !( ( i == -1 ) && ( j == -1 ) ) )
					{
						// Frame edge along the image's left side: an upward edge leaving corner
						// (0, j + 1), matching the first frame loop in SetVectors().
						if ( i == -1 )//_upper border line
						{
							short * val = ( vectorFieldPointer + ( j + 1 ) * ( width + 1 ) );
							*val = ( short ) ( *val + 4 );
						}
						else if ( j == -1 )//_left border line
						{
							short * val = ( vectorFieldPointer + i );
							*val = ( short ) ( *val + 8 );
						}
						else
						{
							// On the last column the right frame's downward edge at (width, j) is
							// forced, and s is not read. Elsewhere the larger id decides the
							// direction, as in SetVectors().
							if ( ( i == width - 1 ) || *( q ) != *( s ) )
							{
								if ( ( i == width - 1 ) || ( *q > *s ) )
								{
									short * val = ( vectorFieldPointer + i + 1 ) + j * ( width + 1 );
									*val = ( short ) ( *val + 1 );
								}
								else
								{
									short * val = ( vectorFieldPointer + i + 1 ) + ( j + 1 ) * ( width + 1 );
									*val = ( short ) ( *val + 4 );
								}
							}

							// On the last row the bottom frame's leftward edge at (i + 1, height)
							// is forced, and u is not read.
							if ( ( j == height - 1 ) || *( q ) != *( u ) )
							{
								if ( ( j == height - 1 ) || ( *q > *u ) )
								{
									short * val = ( vectorFieldPointer + i + 1 ) + ( j + 1 ) * ( width + 1 );
									*val = ( short ) ( *val + 2 );
								}
								else
								{
									short * val = vectorFieldPointer + i + ( j + 1 ) * ( width + 1 );
									*val = ( short ) ( *val + 8 );
								}
							}

						}
					}
					
					q += 1;
					s += 1;
					u += 1;
				}
			}
		}
		/// <summary>
		/// Adds the codes for the whole image. First comes the frame, running right along the top,
		/// down the right side, left along the bottom and up the left side. Then one edge is added
		/// for each pair of side-by-side or stacked pixels whose ids differ.
		/// </summary>
		unsafe public void SetVectors ()
		{
			int* q = baseGroupPointer;
			int* s = baseGroupPointer + 1;
			int* u = ( baseGroupPointer + width );
		
			// Left side: upward edges leave corners (0, 1) to (0, height). The right, top and
			// bottom loops follow the same pattern.
			for ( int j = 1; j < height + 1; j++ )
			{
				short * val = vectorFieldPointer + j * ( width + 1 );
				*val = ( short ) ( *val + 4 );
			}

			for ( int j = 0; j < height; j++ )
			{
				int i = width;
				short * val = vectorFieldPointer + i + j * ( width + 1 );
				*val = ( short ) ( *val + 1 );
			}

			for ( int i = 0; i < width; i++ )
			{
				short * val = vectorFieldPointer + i;
				*val = ( short ) ( *val + 8 );
			}

			for ( int i = 1; i < width + 1; i++ )
			{
				int j = height;
				short * val = vectorFieldPointer + i + j * ( width + 1 );
				*val = ( short ) ( *val + 2 );
			}
		
			// Between pixels with different ids, the larger id sets the direction. If the left
			// pixel's id is larger, the shared vertical edge runs down from (i + 1, j); otherwise
			// it runs up from (i + 1, j + 1). For example, ids 5 | 2 add 1 at corner (i + 1, j).
			for ( int j = 0; j < height; j++ )
			{
				for ( int i = 0; i < width; i++ )
				{
					//	   word segment	|	+8
					//		+4			+1
					//		|	+2	|	
					//_border piece ( +2 )
					//+1
									
					if ( ( i != width - 1 ) && *( q ) != *( s ) )
					{						
						if ( *q > *s ) 
						{
							short * val = ( vectorFieldPointer + i + 1 ) + j * ( width + 1 );
							*val = ( short ) ( *val + 1 );
						}
						else
						{
							short * val = ( vectorFieldPointer + i + 1 ) + ( j + 1 ) * ( width + 1 );							
							*val = ( short ) ( *val + 4 );
						}
					}					
					
					// For stacked pixels, a larger upper id gives a leftward edge from (i + 1, j +
					// 1); otherwise a rightward edge runs from (i, j + 1). The row test keeps u
					// from being read past the last row.
					if ( ( j != height - 1 ) && *( q ) != *( u ) )
					{
						if (  ( *q > *u ) )
						{
							short * val = ( vectorFieldPointer + i + 1 ) + ( j + 1 ) * ( width + 1 );
							*val = ( short ) ( *val + 2 );
						}
						else
						{
							short * val = vectorFieldPointer + i + ( j + 1 ) * ( width + 1 );							
							*val = ( short ) ( *val + 8 );
						}
					}

					// q, s and u advance together without a per-row reset, because each row of
					// width pixels follows the previous one in baseGroup.
					q += 1;
					s += 1;
					u += 1;
				}
			}
		}
		/// <summary>
		/// Finds the edge that continues vector from its end corner. It tries the counter-clockwise
		/// turn on screen, then straight on, then the clockwise turn, and returns the first
		/// candidate whose sides differ and whose right group matches vector's; turnAngle records
		/// -90, 0 or 90. For example, edge (0,0)→(1,0) tries (1,-1), (2,0), (1,1). If none fits,
		/// the last candidate is returned with its turnAngle as constructed.
		/// </summary>
		unsafe private Vector NextVector ( Vector vector )
		{
			Vector nextVector = new Vector ();
			
			Point from = vector.coords [0];
			Point to = vector.coords [1];

			Point[] next = new Point [3];
			
			next [0] = new Point ( 0, 0 );
			if ( to.X == from.X )
			{
				// For a vertical edge the side candidates differ in x. For example, (0,0)→(0,1)
				// gives next[0] = (1,1) and next[2] = (-1,1).
				next [0].X = to.X + to.Y - from.Y;
				next [0].Y = to.Y;
			}
			else if ( to.Y == from.Y )
			{
				next [0].X = to.X;
				next [0].Y = to.Y + from.X - to.X;
			}
			
				
			next [1] = new Point ( 0, 0 );
			next [1].X = 2 * to.X - from.X;
			next [1].Y = 2 * to.Y - from.Y;

				
			next [2] = new Point ( 0, 0 );
			if ( to.X == from.X )
			{
				next [2].X = to.X - to.Y + from.Y;
				next [2].Y = to.Y;
			}
			else if ( to.Y == from.Y )
			{
				next [2].X = to.X;
				next [2].Y = to.Y - from.X + to.X;
			}
			
			for ( int i = 0; i < 3; i++ )
			{
				nextVector = new Vector ( to, next [i], baseGroupPointer, width, height, false );				
				if ( ( nextVector.leftGroup != nextVector.rightGroup ) && ( nextVector.rightGroup == vector.rightGroup ) )
				{
					if ( i == 0 ) nextVector.turnAngle = -90;
					else if ( i == 1 ) nextVector.turnAngle = 0;
					else nextVector.turnAngle = 90;

					return nextVector;
				}
			}

			return nextVector;
		}
		/// <summary>
		/// Mirror of NextVector: finds an edge ending at vector's start corner, preferring the one
		/// that turns counter-clockwise into vector, then straight, then clockwise. For (0,0)→(1,0)
		/// it tries (0,-1)→(0,0), (-1,0)→(0,0), then (0,1)→(0,0). It returns the first candidate
		/// whose sides differ and whose right group matches; turnAngle is not set here.
		/// </summary>
		unsafe private Vector PrevVector ( Vector vector )
		{
			Vector prevVector = new Vector ();
			
			Point from = vector.coords [1];//_to, in fact
			Point to = vector.coords [0];//_from
			
			Point[] next = new Point [3];
				
			next [0] = new Point ( 0, 0 );
			if ( to.X == from.X )
			{
				next [0].X = to.X + to.Y - from.Y;
				next [0].Y = to.Y;
			}
			else if ( to.Y == from.Y )
			{
				next [0].X = to.X;
				next [0].Y = to.Y + from.X - to.X;
			}

			next [1] = new Point ( 0, 0 );
			next [1].X = 2 * to.X - from.X;
			next [1].Y = 2 * to.Y - from.Y;
			
			next [2] = new Point ( 0, 0 );
			if ( to.X == from.X )
			{
				next [2].X = to.X - to.Y + from.Y;
				next [2].Y = to.Y;
			}
			else if ( to.Y == from.Y )
			{
				next [2].X = to.X;
				next [2].Y = to.Y - from.X + to.X;
			}

			for ( int i = 2; i >= 0; i-- )
			{
				prevVector = new Vector ( next [i], to, baseGroupPointer, width, height, false );				
				if ( ( prevVector.leftGroup != prevVector.rightGroup ) && ( prevVector.rightGroup == vector.rightGroup ) )
				{
					return prevVector;
				}
			}

			return prevVector;
		}
	}
}
