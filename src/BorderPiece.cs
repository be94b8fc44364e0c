using System;
using System.Collections;
using System.Drawing;

namespace Segmentation
{
	/// <summary>
	/// This class maintains all the arraylists of Vectors.
	/// </summary>
	public class BorderPiece
	{
		//which 2 groups does this border separate?
		public int rightGroupId;
		public int leftGroupId;

		//Raw Co-ordinates for the Border's Euler Vectors
		public ArrayList pixels;

		//Smooth Co-ordinates for the border's Euler Vectors
		public ArrayList smoothPixels;


		public int angle;
		public float factor;

		private int width;
		private int height;



		/// <summary>
		/// Constructor.
		/// </summary>
		public BorderPiece(int rightGroupId, int leftGroupId, int width, int height)
		{
			this.leftGroupId = leftGroupId;
			this.rightGroupId = rightGroupId;
			this.width = width;
			this.height = height;
			pixels = new ArrayList();
			smoothPixels = new ArrayList();
			factor = 0;
			angle = 0;
		}

		/// <summary>
		/// Counts steps between points, using the smoothed points when there are any; an empty list
		/// gives -1.
		/// </summary>
		public int Length()
		{
			if (smoothPixels.Count > 0)
			{
				return smoothPixels.Count - 1;
			}
			else
			{
				return pixels.Count - 1;
			}
		}

		/// <summary>
		/// Pixel on the right of step i, from point i to point i + 1, so i must be below Count - 1.
		/// The mapping is the corner-point branch of the Vector constructor: the step from (3,2) to
		/// (3,3) has (2,2) on its right.
		/// </summary>
		public Point RightPixel(int i)
		{
			Point p = new Point(-1, -1);
			Point p1 = new Point(-1, -1);
			Point p2 = new Point(-1, -1);

			if (smoothPixels.Count > 0)
			{
				p1 = (Point) smoothPixels[i];
				p2 = (Point) smoothPixels[i + 1];
			}
			else
			{
				p1 = (Point) pixels[i];
				p2 = (Point) pixels[i + 1];
			}

			int x1 = p1.X;
			int y1 = p1.Y;
			int x2 = p2.X;
			int y2 = p2.Y;

			if (x1 == x2)
			{
				if (y1 < y2)
				{
					p = new Point(x1 - 1, y1);
				}
				else
				{
					p = new Point(x1, y1 - 1);
				}
			}
			else if (x1 < x2)
			{
				p = new Point(x1, y1);
			}
			else
			{
				p = new Point(x1 - 1, y1 - 1);
			}
			return p;
		}

		/// <summary>
		/// As RightPixel, for the left side: the step from (3,2) to (3,3) has (3,2) on its left.
		/// </summary>
		public Point LeftPixel(int i)
		{
			Point p = new Point(-1, -1);
			Point p1 = new Point(-1, -1);
			Point p2 = new Point(-1, -1);

			if (smoothPixels.Count > 0)
			{
				p1 = (Point) smoothPixels[i];
				p2 = (Point) smoothPixels[i + 1];
			}
			else
			{
				p1 = (Point) pixels[i];
				p2 = (Point) pixels[i + 1];
			}

			int x1 = p1.X;
			int y1 = p1.Y;
			int x2 = p2.X;
			int y2 = p2.Y;


			if (x1 == x2)
			{
				if (y1 < y2)
				{
					p = new Point(x1, y1);
						
				}
				else
				{
					p = new Point(x1 - 1, y1 - 1);
				}
			}
			else if (x1 < x2)
			{
				p = new Point(x1, y1 - 1);
			}
			else
			{
				p = new Point(x1 - 1, y1);
			}
			return p;
		}
		

		/// <summary>
		/// Rebuilds smoothPixels from pixels, which must hold at least one point. Factor is scaled
		/// by image size: width 300 and height 200 leave it unchanged, 600 and 400 double it. Scale
		/// multiplies every output point.
		/// </summary>
		public void Smooth(float factor, float scale)
		{
			factor *= (float) (width + height) / 500;
			this.factor = factor;
			float[] kernel = GaussianKernel(factor);
	
			// The first and last points are only scaled, never smoothed, so the border keeps its
			// end points.
			Point p = (Point)pixels[0];
			smoothPixels.Clear();
			ArrayList tmpArrayList = new ArrayList();
			tmpArrayList.Add ( new Point((int) Math.Round ( p.X * scale ), (int) Math.Round ( p.Y * scale )));

			for (int i = 1; i < pixels.Count - 1; i++)
			{
				Point p1 = (Point) pixels[i];

				//if we are on the edge then don't smooth it
				if (p1.X == 0 || p1.Y == 0 || p1.X == width || p1.Y == height)
				{
					tmpArrayList.Add(new Point((int) Math.Round(p1.X * scale), (int) Math.Round(p1.Y * scale)));
				}
				else
				{
					float holderX = 0;
					float holderY = 0;
					float dividor = 0;

					// The window grows on both sides at once and stops at the first offset that
					// leaves the list on either side, so near the ends it is cut symmetrically;
					// dividor renormalises the weights actually used.
					for (int j=0; j < kernel.GetLength(0) && ((i - j) >= 0) && ((i + j) < pixels.Count); j++)
					{
						p = (Point) pixels[i + j];
						holderX += kernel[j] * p.X;
						holderY += kernel[j] * p.Y;
						dividor += kernel[j];
						// Offset 0 is counted once, every other offset once on each side.
						if (j > 0)
						{
							p = (Point) pixels[i - j];
							holderX += kernel[j] * p.X;
							holderY += kernel[j] * p.Y;
							dividor += kernel[j];
						}
					}
					holderX /= dividor;
					holderY /= dividor;
					tmpArrayList.Add(new Point((int) Math.Round(holderX * scale), (int) Math.Round(holderY * scale)));
				}
			}
			p = (Point) pixels[pixels.Count - 1];
			tmpArrayList.Add(new Point((int) Math.Round(p.X * scale), (int) Math.Round(p.Y * scale)));
			// Rounded points can lie several pixels apart, and Walk fills each gap with single
			// steps. Walk leaves out its end point, so the final point is added after the loop.
			for (int k = 0; k < (tmpArrayList.Count - 1); k++)
			{
				Point p1 = (Point) tmpArrayList[k];
				Point p2 = (Point) tmpArrayList[k + 1];
				ArrayList walk = Walk(p1, p2);
				for (int j = 0; j < (walk.Count); j++)
				{
					p = (Point) walk[j];
					smoothPixels.Add(p);
				}
			}

			smoothPixels.Add((Point)tmpArrayList[tmpArrayList.Count - 1]);


			// A point equal to the one two places on means the path steps out and straight back.
			// Removing k + 2 before k + 1 keeps the lower index valid, and stepping k back finds
			// spikes that a removal exposes.
			for (int k = 0; k < smoothPixels.Count - 2; k++)
			{
				Point p1 = (Point) smoothPixels[k];
				Point p2 = (Point) smoothPixels[k + 2];
				if (p1 == p2)
				{
					smoothPixels.RemoveAt(k + 2);
					smoothPixels.RemoveAt(k + 1);
					if (k >= 2)
					{
						k = k - 2;
					}
				}
			}
		}


		/// <summary>
		/// Walk between the two points
		/// </summary>
		private ArrayList Walk(Point pixel1, Point pixel2)
		{
			// Points of a path made of single horizontal or vertical steps from pixel1 toward
			// pixel2. It is dX + dY points long, starts with pixel1 and leaves out pixel2: (0,0)
			// to (2,1) gives (0,0), (1,0), (2,0). Equal points give an empty list.
			ArrayList pixels = new ArrayList();

			int deltaX = pixel2.X - pixel1.X;
			int deltaY = pixel2.Y - pixel1.Y;
			int X = pixel1.X;
			int Y = pixel1.Y;
			int dX = Math.Abs(deltaX);
			int dY = Math.Abs(deltaY);
			int pathLen = dX + dY;

			for (int i = 0; i < pathLen; i++)
			{
				pixels.Add(new Point(X, Y));
				//if dX = dY then we need to go directly across the diag.
				if (dX == dY)
				{
					// On a tie the axis depends only on the signs of the deltas, so a diagonal
					// becomes a staircase.
					if (deltaX > 0 && deltaY > 0)
					{
						X = X + 1;
						dX = dX - 1;
					}
					else if (deltaX > 0 && deltaY < 0)
					{
						Y = Y - 1;
						dY = dY - 1;
					}
					else if (deltaX < 0 && deltaY > 0)
					{
						X = X - 1;
						dX = dX - 1;
					}
					else if (deltaX < 0 && deltaY < 0)
					{
						Y = Y - 1;
						dY = dY - 1;
					}
				}
				else if (dX > dY)
				{
					if (deltaX >= 0)
					{
						X = X + 1;
					}
					else
					{
						X = X - 1;
					}
					dX = dX - 1;
				}
				else if (dX < dY)
				{
					if (deltaY >= 0)
					{
						Y = Y + 1;
					}
					else
					{
						Y = Y - 1;
					}
					dY = dY - 1;
				}
			}
			return pixels;
		}

		private float[] GaussianKernel(float sigma)
		{
			// Entry i is the weight for offset i on one side, with 1 + ceil(3 sigma) entries:
			// sigma 1 gives 4. The constant divisor cancels in the normalisation below. A sigma of
			// zero gives one weight of 1, so Smooth only rescales and re-walks.
			int kernelLength = 1 + (int)Math.Ceiling(3 * sigma);
			float[] kernel = new float[kernelLength];
			float x, value;
			float sum = 0;

			for (int i = 0; i < kernelLength; i++)
			{
				x = i;
				if (sigma > 0)
				{
					value = (float)(Math.Pow(2.71828f, (float) (-.5) * x * x / (sigma * sigma))/(sigma * 2.50663));
				}
				else 
				{
					value = 1;
				}
				kernel[i] = value;
				sum += value;
			}

			for (int i = 0; i < kernelLength; i++)
			{
				kernel[i] /= sum;
			}
			return kernel;
		}
	} /* end BORDER CLASS */

	/// <summary>
	/// Holds all the information for a vector.
	/// </summary>
	public class Vector
	{
		//the actual raw co-ordinates
		public Point[] coords;

		//which groups does it touch?
		public int leftGroup;
		public int rightGroup;

		//what pixels does it run along/
		public Point rightPixel;
		public Point leftPixel;

		//which direction does it move (ie. NE) SW..SE..
		public short code;

		public int turnAngle;

		/// <summary>
		/// Empty Constructor
		/// </summary>
		public Vector()
		{
			// -1 marks no group and no point.
			leftGroup = -1;
			rightGroup = -1;
			coords = new Point[2];
			coords[0] = new Point(-1, -1);
			coords[1] = new Point(-1, -1);
			code = 0;
		}


		/// <summary>
		/// Builds a unit step in one of two ways. With inPixels, p1 is the right pixel and p2 the
		/// left, and they are side neighbours. Otherwise p1 and p2 are corner points one unit
		/// apart. Groups are read from a row-major width × height array at x + y * width.
		/// </summary>
		public unsafe Vector(Point p1, Point p2, int* baseGroupPointer, int width, int height, bool inPixels)
		{
			turnAngle = 0;
			// This branch inverts the corner branch. Right pixel (2,2) and left (3,2) give the
			// step (3,2) to (3,3) with code 1, which the corner branch maps back. Each direction
			// has its own single-bit code.
			if (inPixels)
			{
				this.rightPixel = p1;
				this.leftPixel = p2;

				this.coords = new Point[2];
				if (rightPixel.Y == leftPixel.Y)
				{
					if (rightPixel.X < leftPixel.X)
					{
						code = 1;
						coords[0] = new Point((rightPixel.X + 1), rightPixel.Y);
						coords[1] = new Point((rightPixel.X + 1), (rightPixel.Y + 1));
					}
					else
					{
						code = 4;
						coords[0] = new Point(rightPixel.X, (rightPixel.Y + 1));
						coords[1] = new Point(rightPixel.X, rightPixel.Y);
					}
				}
				else if (rightPixel.Y > leftPixel.Y)
				{
					code = 8;
					coords[0] = new Point(rightPixel.X, rightPixel.Y);
					coords[1] = new Point((rightPixel.X + 1), rightPixel.Y);
				}
				else
				{
					code = 2;
					coords[0] = new Point((rightPixel.X + 1), (rightPixel.Y + 1));
					coords[1] = new Point(rightPixel.X, (rightPixel.Y + 1));
				}
			}
			else
			{
				//This part assumes as given that p1 and p2 are connecting pixels and that
				//the current vector is the smallest possible length
				this.coords = new Point[2];
				this.coords[0] = p1;
				this.coords[1] = p2;

				if (p1.X == p2.X)
				{
					if (p1.Y < p2.Y)
					{
						this.code = 1;
						//here W is on the right SW pi on the left
						this.rightPixel = new Point(p1.X - 1, p1.Y);
						this.leftPixel = new Point(p1.X, p1.Y);
					}
					else
					{
						this.code = 4;
						//here E is on the right NE is on the left
						this.rightPixel = new Point(p1.X, p1.Y - 1);
						this.leftPixel = new Point(p1.X - 1, p1.Y - 1);
					}
				}
				else if (p1.X < p2.X)
				{
					this.code = 8;
					//here N is on the right and E is on the left
					this.rightPixel = new Point(p1.X, p1.Y);
					this.leftPixel = new Point(p1.X, p1.Y - 1);
				}
				else
				{
					this.code = 2;
					//here S is on the right
					this.rightPixel = new Point(p1.X - 1, p1.Y - 1);
					this.leftPixel = new Point(p1.X - 1, p1.Y);
				}
			}

			// The bounds test keeps the pointer read inside the array; a step on the image edge
			// has one side outside, and that side gets -1.
			if (leftPixel.X >= 0 && leftPixel.X < width && leftPixel.Y >= 0 && leftPixel.Y < height)
			{
				leftGroup = (*(baseGroupPointer + leftPixel.X + (leftPixel.Y * width)));
			}
			else
			{
				leftGroup = -1;
			}

			if (rightPixel.X >= 0 && rightPixel.X < width && rightPixel.Y >= 0 && rightPixel.Y < height)
			{
				rightGroup = (*(baseGroupPointer + rightPixel.X + (rightPixel.Y * width)));
			}
			else
			{
				rightGroup = -1;
			}
		} /* end CONSTRUCTOR */


		/// <summary>
		/// Constructor.
		/// </summary>
		public Vector(Point p1, Point p2, int rightGroup, int leftGroup, bool inPixels)
		{
			// Groups are taken as given, with no lookup.
			this.leftGroup = leftGroup;
			this.rightGroup = rightGroup;
			turnAngle = 0;

			if (inPixels)
			{
				this.rightPixel = p1;
				this.leftPixel = p2;

				this.coords = new Point[2];

				if (rightPixel.Y == leftPixel.Y)
				{
					if (rightPixel.X < leftPixel.X)
					{
						code = 1;
						coords[0] = new Point((rightPixel.X + 1), rightPixel.Y);
						coords[1] = new Point((rightPixel.X + 1), (rightPixel.Y + 1));
					}
					else
					{
						code = 4;
						coords[0] = new Point(rightPixel.X, (rightPixel.Y + 1));
						coords[1] = new Point(rightPixel.X, rightPixel.Y);
					}
				}
				else if (rightPixel.Y > leftPixel.Y)
				{
					code = 8;
					coords[0] = new Point(rightPixel.X, rightPixel.Y);
					coords[1] = new Point((rightPixel.X + 1), rightPixel.Y);
				}
				else
				{
					code = 2;
					coords[0] = new Point((rightPixel.X + 1), (rightPixel.Y + 1));
					coords[1] = new Point(rightPixel.X, (rightPixel.Y + 1));
				}
			}
			else
			{
				//This part assumes as given that p1 and p2 are connecting pixels and that
				//the current vector is the smallest possible length
				this.coords = new Point[2];
				this.coords[0] = p1;
				this.coords[1] = p2;
				this.leftGroup = leftGroup;

				if (p1.X == p2.X)
				{
					if (p1.Y < p2.Y)
					{
						this.code = 1;
						//here W is on the right SW pi on the left
						this.rightPixel = new Point(p1.X - 1, p1.Y);
						this.leftPixel = new Point(p1.X, p1.Y);
					}
					else
					{
						this.code = 4;
						//here E is on the right NE is on the left
						this.rightPixel = new Point(p1.X, p1.Y - 1);
						this.leftPixel = new Point(p1.X - 1, p1.Y - 1);
					}
				}
				else if (p1.X < p2.X)
				{
					this.code = 8;
					//here N is on the right and E is on the left
					this.rightPixel = new Point(p1.X, p1.Y);
					this.leftPixel = new Point(p1.X, p1.Y - 1);
				}
				else
				{
					this.code = 2;
					//here S is on the right
					this.rightPixel = new Point(p1.X - 1, p1.Y - 1);
					this.leftPixel = new Point(p1.X - 1, p1.Y);
				}
			}
		} /* end CONSTRUCTOR */
 

		/// <summary>
		/// True when this vector ends where v starts; the order matters.
		/// </summary>
		public bool Joins(Vector v)
		{
			if (coords[1].X == v.coords[0].X && coords[1].Y == v.coords[0].Y)
			{
				return true;
			}
			return false;
		}
	} /* end VECTOR CLASS */
} /* end NAMESPACE */
