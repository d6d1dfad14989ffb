/*
 * Tracks a selection rectangle in client coordinates while the user drags with the left mouse
 * button. OnMouseDown either starts a new frame through SetStartSelection or, when the press lands
 * inside the current rectangle, begins a move; OnMouseMove feeds TrackSelectionChange or
 * MoveSelection; OnMouseUp ends both modes. During a drag the frame is drawn as a reversible frame
 * on screen by DrawTrack and erased by drawing the same rectangle again; when idle, the Paint
 * handler draws it with SelectionPen. Points are held inside ImageBounds, and with a ratio of 1
 * the dragged corner is forced onto a square. CropImage maps the client rectangle to image pixels
 * for the current SizeMode, while replacing the image, resizing the control or changing SizeMode
 * clears the selection.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace ImageTools
{
	/// <summary>
	/// Picture box that lets the user select, move, crop and resize parts of its image.
	/// </summary>
	public class PictureEditBox : System.Windows.Forms.PictureBox
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Built lazily by the SelectionPen getter; null means the default pen has not been created
		/// yet.
		/// </summary>
		private System.Drawing.Pen _selectionPen;
		/// <summary>
		/// Anchor point. During a new drag it is the mouse-down point, which stays fixed as the
		/// opposite corner; during a move it is the last mouse position, so each step applies only
		/// the change since the previous event.
		/// </summary>
		private System.Drawing.Point  _selectionStart;
		/// <summary>
		/// Selection in client coordinates, not image pixels; the all-zero rectangle means no
		/// selection, which is how HasSelection reads it.
		/// </summary>
		private System.Drawing.Rectangle _selection;
		/// <summary>
		/// Set from an accepted mouse-down until mouse-up; while it is set, ClearSelection and
		/// SetSelection skip invalidation and Paint draws nothing, so the reversible frame is the
		/// only thing shown.
		/// </summary>
		private bool _selectionInProgress;
		private bool _selectionMoveInProgress;
		/// <summary>
		/// 0 for a free-form selection and 1 for a square; SelectionConstraintRatio accepts only
		/// these two values.
		/// </summary>
		private double _selectRatio;


		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
		}

		#region public properties  

		/// <summary>
		/// The default pen is built on first read: white at alpha 50 out of 255, dash-dot-dot.
		/// Assigning null makes the next read build the default again.
		/// </summary>
		public Pen SelectionPen
		{
			set { _selectionPen =  value;}
			get { 
				if (_selectionPen == null){
                    SolidBrush brush = new SolidBrush(System.Drawing.Color.White);
                    brush.Color = System.Drawing.Color.FromArgb(50, System.Drawing.Color.White);
                    System.Drawing.Pen pen = new Pen(brush);
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDotDot;
                    _selectionPen = pen;
				}
				return _selectionPen;
			}	
		}

		/// <summary>
		/// Both accessors go through SelectionPen, so they create the default pen when needed; the
		/// same color is used for the painted rectangle and for the reversible frames in DrawTrack.
		/// </summary>
		public Color SelectionColor
		{
			set { SelectionPen.Color = value; }
			get {return SelectionPen.Color;}
		}

        /// <summary>
        /// When false, SetStartSelection ignores presses, so no new selection can begin, although
        /// an existing one can still be moved or set in code.
        /// </summary>
        bool _allowSelection = true;
		#endregion
		#region constructor and event overloads
		public PictureEditBox()
		{
			InitializeComponent();
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.PictureEditBox_Paint);
		}
 
		/// <summary>
		/// Paint event for the Image. This event handles the selection grapics
		/// </summary>
		private void PictureEditBox_Paint(Object sender,  System.Windows.Forms.PaintEventArgs e)
		{
            // The else binds to the inner if, so the rectangle is painted only when a selection
            // exists and neither drag is under way; during a drag the reversible frame shows it
            // instead.
            if (this.HasSelection)
                if (_selectionInProgress)
                    return;
                else if (!_selectionMoveInProgress)
				e.Graphics.DrawRectangle(this.SelectionPen, _selection);
		}


		/// <summary>
		/// Declared with new, so only assignments made through a PictureEditBox reference clear the
		/// selection; an assignment through a PictureBox reference reaches base.Image directly.
		/// </summary>
		public new Image Image
		{
			set 
			{ 
				base.Image = value;
				// Cleared because the old client rectangle no longer covers the same pixels of a
				// different image.
				this.ClearSelection();
			}
			get { return base.Image;}
		}


		/// <summary>
		/// A left press inside the selection starts a move, a left press elsewhere starts a new
		/// frame, and any other button just clears the selection.
		/// </summary>
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button == MouseButtons.Left)
			{
                System.Drawing.Point point = new System.Drawing.Point(e.X, e.Y);
				if (this.HasSelection)
				{
					//Manage moving of selection
					if (_selection.Contains(point))
					{
						_selectionMoveInProgress = true;
						_selectionStart = point;
						// Repaints so that Paint, which skips the rectangle while moving, removes
						// the painted frame; from here on only reversible frames show the
						// selection.
						this.Invalidate(true);
					}
					else
					{
						//user mouse outside selection marque, start new marquee
                        ClearSelection();
						// SetStartSelection arms tracking only when selection is allowed and the
						// point lies in ImageBounds; otherwise the selection simply stays cleared.
						this.SetStartSelection(point);
					}
				}
				else
				{
					ClearSelection();
					this.SetStartSelection(point);
				}
			}
			else //Unselect image
				this.ClearSelection();
		
		}

		/// <summary>
		/// A move takes priority over tracking; when neither flag is set, mouse movement does
		/// nothing beyond the base handling.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
            System.Drawing.Point point = new System.Drawing.Point(e.X, e.Y);
			if (_selectionMoveInProgress)
				this.MoveSelection(_selectionStart, point);
			else if (_selectionInProgress)
				this.TrackSelectionChange(point);
		}
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			// With the flags cleared, the invalidation lets Paint draw the final rectangle with
			// SelectionPen.
			if(_selectionMoveInProgress)
			{
				_selectionMoveInProgress = false;
				this.Invalidate(true);
			}
			if (_selectionInProgress)
			{
				_selectionInProgress = false;
				this.Invalidate(true);
			}
		}

		/// <summary>
		/// The client-to-image mapping depends on the control size, so a stored client rectangle
		/// would now cover different pixels.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			this.ClearSelection();
		}

		/// <summary>
		/// The mapping also depends on SizeMode, so the selection is dropped before the base raises
		/// its event.
		/// </summary>
		protected override void OnSizeModeChanged(EventArgs e)
		{
			this.ClearSelection();
			base.OnSizeModeChanged (e);
		}
		#endregion

		#region editing methods

		/// <summary>
		/// Throws InvalidOperationException unless the area has a non-zero width and height and
		/// lies fully inside the image. For example, with a 100x80 image, the area (90,10,20,20)
		/// fails because 90+20 = 110 &gt; 100.
		/// </summary>
		private static System.Drawing.Image CropImage(Image img, System.Drawing.Rectangle cropArea)
		{
			if (cropArea.Width == 0 || cropArea.Height == 0)
				throw new System.InvalidOperationException("crop area cannot have height or width equal to 0");
			if (cropArea.X < 0 || cropArea.Y < 0 || cropArea.Width + cropArea.X > img.Width ||
				cropArea.Height + cropArea.Y >img.Height)
				throw new System.InvalidOperationException("crop area is outside of image");
			// Image offers no clone of a region, so the source is first copied into a Bitmap,
			// which is cloned at the source pixel format; the resolution is then copied so the DPI
			// matches the source.
			Bitmap bitmap = new Bitmap(img);
            Bitmap newBmp = bitmap.Clone(cropArea, bitmap.PixelFormat);
            bitmap.Dispose();
            newBmp.SetResolution(img.HorizontalResolution, img.VerticalResolution);
            return newBmp;
		}
        /// <summary>
        /// Scales by the smaller of the two axis ratios so the result fits inside size while
        /// keeping its aspect. For example, 400x200 into 100x100 gives ratios 0.25 and 0.5, uses
        /// 0.25 and yields 100x50. Images can also be enlarged: 100x50 into 400x400 yields 400x200.
        /// A zero target dimension leads to a zero-sized Bitmap, which its constructor rejects with
        /// ArgumentException.
        /// </summary>
        public static System.Drawing.Image ResizeImage(System.Drawing.Image imgToResize, Size size)
        {
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;
            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = (float)size.Width / (float)sourceWidth;
            nPercentH = (float)size.Height / (float)sourceHeight;
            if (nPercentH < nPercentW)
                nPercent = nPercentH;
            else
                nPercent = nPercentW;

            // Truncation, not rounding, sets the output size, so results can fall one pixel short
            // of the exact product.
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            Bitmap newBmp = new Bitmap(destWidth, destHeight);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newBmp);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            // Clean up the objects    
            g.Dispose();
            newBmp.SetResolution(imgToResize.HorizontalResolution, imgToResize.VerticalResolution);
            return newBmp;
        }
        /// <summary>
        /// Applies the same fit rule to fractional targets. For example, 300x100 into 150.5x75.25
        /// gives ratios 0.5017 and 0.7525, uses 0.5017 and yields 150x50 after truncation.
        /// </summary>
        public static System.Drawing.Image ResizeImage(System.Drawing.Image imgToResize, SizeF size)
        {
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;
            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = (float)size.Width / (float)sourceWidth;
            nPercentH = (float)size.Height / (float)sourceHeight;
            if (nPercentH < nPercentW)
                nPercent = nPercentH;
            else
                nPercent = nPercentW;

            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            Bitmap newBmp = new Bitmap(destWidth, destHeight);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newBmp);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            // Clean up the objects    
            g.Dispose();
            return newBmp;
        }
		/// <summary>
		/// Takes a client-coordinate rectangle such as Selection, maps it to image pixels for the
		/// current SizeMode and clips it to the image edges. For example, a mapped area of
		/// (-5,10,30,20) becomes (0,10,25,20). If clipping leaves zero width or height, the static
		/// overload throws; an Image must be set.
		/// </summary>
		public System.Drawing.Image CropImage(System.Drawing.Rectangle cropArea)
		{
            cropArea = RectangleToImage(cropArea);
            if (cropArea.X < 0)
            {
                cropArea.Width += cropArea.X;
                cropArea.X = 0;
            }
            if (cropArea.Y < 0)
            {
                cropArea.Height += cropArea.Y;
                cropArea.Y = 0;
            }
            if (cropArea.Width + cropArea.X > this.Image.Width)
            {
                cropArea.Width = this.Image.Width - cropArea.X;
            }
            if (cropArea.Height + cropArea.Y > this.Image.Height)
            {
                cropArea.Height = this.Image.Height - cropArea.Y;
            }


			return CropImage(this.Image, cropArea);
		}

        /// <summary>
        /// Works on the whole current Image; the selection plays no part.
        /// </summary>
        public System.Drawing.Image ResizeImage(Size size)
        {
            return ResizeImage(this.Image, size);
        }
        public System.Drawing.Image ResizeImage(SizeF size)
        {
            return ResizeImage(this.Image, size);
        }
        #endregion

        private void Resize1by1()
        { 
        }
        #region point and rectangle manipulation

        /// <summary>
        /// Normalizes two corners into a rectangle with non-negative size, whatever the drag
        /// direction. For example, (50,40) and (10,20) give (10,20,40,20).
        /// </summary>
        private System.Drawing.Rectangle GetRectangle(System.Drawing.Point p1, System.Drawing.Point p2)
        {
            System.Drawing.Rectangle adjRec = new System.Drawing.Rectangle();
            if (p1.X < p2.X)
            {
                adjRec.X = p1.X;
                adjRec.Width = p2.X - p1.X;
            }
            else
            {
                adjRec.X = p2.X;
                adjRec.Width = p1.X - p2.X;
            }
            if (p1.Y < p2.Y)
            {
                adjRec.Y = p1.Y;
                adjRec.Height = p2.Y - p1.Y;
            }
            else
            {
                adjRec.Y = p2.Y;
                adjRec.Height = p1.Y - p2.Y;
            }
            return adjRec;
        }

        /// <summary>
        /// Maps the top-left and bottom-right corners separately and then renormalizes them. In
        /// Normal, AutoSize and any other mode the rectangle is returned unchanged, since the image
        /// is drawn at its origin at 1:1.
        /// </summary>
        public System.Drawing.Rectangle RectangleToImage(System.Drawing.Rectangle rec)
        {
            System.Drawing.Point p1, p2;
            if (this.SizeMode == PictureBoxSizeMode.Zoom)
            {
                p1 = this.PointToImageZoom(new System.Drawing.Point(rec.X, rec.Y));
                p2 = this.PointToImageZoom(new System.Drawing.Point(rec.Right, rec.Bottom));
            }
            else if (this.SizeMode == PictureBoxSizeMode.CenterImage)
            {
                p1 = this.PointToImageCenter(new System.Drawing.Point(rec.X, rec.Y));
                p2 = this.PointToImageCenter(new System.Drawing.Point(rec.Right, rec.Bottom));
            }
            else if (this.SizeMode == PictureBoxSizeMode.StretchImage)
            {
                p1 = this.PointToImageStretch(new System.Drawing.Point(rec.X, rec.Y));
                p2 = this.PointToImageStretch(new System.Drawing.Point(rec.Right, rec.Bottom));
            }
            else 
            {
                return rec;
            } 
            return this.GetRectangle(p1, p2);
        }
        /// <summary>
        /// Uses the same mode dispatch for a single point; the result can fall outside the image,
        /// for example when the point lies in an empty band around a zoomed image.
        /// </summary>
        public System.Drawing.Point PointToImage(System.Drawing.Point coordinates)
        {
            if (this.SizeMode == PictureBoxSizeMode.Zoom)
                return this.PointToImageZoom(coordinates);
            else if (this.SizeMode == PictureBoxSizeMode.CenterImage)
                return this.PointToImageCenter(coordinates);
            else if (this.SizeMode == PictureBoxSizeMode.StretchImage)
                return this.PointToImageStretch(coordinates);
            else return coordinates;

        }

		/// <summary>
		/// Subtracts half of the spare space on each axis. For example, in a 300x200 control a
		/// 100x100 image is offset by (100,50), so (150,100) maps to (50,50). When the image is
		/// larger than the control the offsets are negative, so coordinates grow.
		/// </summary>
		protected System.Drawing.Point PointToImageCenter(System.Drawing.Point coordinates)
		{
			if (Image == null)
				return coordinates;
			int xLeft;
			int xTop;
			xLeft = this.Width - Image.Width;
			xTop = this.Height - Image.Height;
			xLeft /= 2;
			xTop /= 2;
			coordinates.X -= xLeft;
			coordinates.Y -= xTop;
			return coordinates;
		}
		/// <summary>
		/// Scales each axis on its own. For example, with a 200x100 control and a 400x300 image the
		/// factors are 2 and 3, so (50,20) maps to (100,60); fractions are truncated.
		/// </summary>
		protected System.Drawing.Point PointToImageStretch(System.Drawing.Point coordinates)
		{
			if (Image == null)
				return coordinates;
            if (Width == 0 || Height == 0)
                return coordinates;
			float xw = (float)Image.Width/(float)Width;
			float xh = (float)Image.Height/(float)Height;
            float x = coordinates.X;
            float y = coordinates.Y;
			x *= xw;
			y *= xh;
			return new System.Drawing.Point((int)x,(int)y);
		}
		/// <summary>
		/// The image is scaled uniformly to fit and centred on the other axis. For example, with a
		/// 400x200 image in a 200x200 control, the image ratio 2 exceeds the control ratio 1, so x
		/// is doubled; the drawn height is 100 and the band is 50, so (100,100) becomes x 200 and y
		/// (100-50)/0.5 = 100, the image centre.
		/// </summary>
		private System.Drawing.Point PointToImageZoom(System.Drawing.Point coordinates)
		{
			if (Image == null)
				return coordinates;
            if (Width == 0 || Height == 0 || Image.Width == 0 || Image.Height == 0)
                return coordinates;
			float xImgRatio = (float)Image.Width/(float)Image.Height;
			float xContRatio = (float)Width/(float)Height;
			float x = coordinates.X ;
			float y = coordinates.Y ;
			if (xImgRatio > xContRatio)
			{
				float sw = (float)Image.Width/(float)(Width);
				x *= sw;
				float wr = (float)Width/(float)Image.Width;
				float hr = wr*Image.Height;
				float wb = Height - hr;
				wb /= 2;
				y -= wb;
				y /= wr;
			}
			else
			{
				float sw = (float)Image.Height/(float)(Height);
				y*= sw;
				float wr = (float)Height/(float)Image.Height;
				float hr = wr*Image.Width;
				float wb = Width - hr;
				wb /= 2;
				x-=wb;
				x/=wr;
			}
			return new System.Drawing.Point((int)x,(int)y);
		}
        #endregion

        #region Selection manipulation

        /// <summary>
        /// True means the dragged frame is kept square; the setter maps true and false to ratios 1
        /// and 0.
        /// </summary>
        public bool IsSelectionConstrained
        {
            get { return _selectRatio > 0;}
            set 
            {
                if (value)
                    this._selectRatio = 1.0;
                else
                    _selectRatio = 0;
            }
        }

        public double SelectionConstraintRatio
        {
            get { return _selectRatio; }
            set
            {
                // Any value other than 0 or 1, negatives included, throws NotImplementedException
                // before anything is stored.
                if (value != 0.0 && value != 1.0)
                    throw new System.NotImplementedException("Only rations of i or 0 are supported.");
                if (value >= 0)
                    _selectRatio = value;
                else
                    _selectRatio = 0;
            }
        }

        /// <summary>
        /// Selected rectangle in the current image resolution
        /// </summary>
        public Rectangle Selection
        {
            // Values come from mouse handling in client coordinates; pass them through
            // RectangleToImage to get pixels. The setter stores the value without repainting.
            get { return _selection; }
            set{ _selection =  value;}
        }

        /// <summary>
        /// Determins if if the user can select portions of the image
        /// </summary>
        public bool AllowSelection
        {
            get { return _allowSelection; }
            set { _allowSelection = value; }
        }

        /// <summary>
        /// Whether there is an active selection
        /// </summary>
        public bool HasSelection
        {
            // Rectangle.IsEmpty holds only when X, Y, Width and Height are all zero, so a
            // zero-size rectangle at (10,10) still counts as a selection.
            get { return !_selection.IsEmpty; }
        }
        /// <summary>
        /// Updates selection rectangle as the user stretch selection frame
        /// invlaidating the rectangle and updating the view
        /// </summary>
        /// <param name="point"></param>
        private void TrackSelectionChange(System.Drawing.Point point)
        {
            // Erases the previous frame by drawing it again, adjusts the pointer, stores the new
            // rectangle and draws it, so exactly one reversible frame stays on screen.
            System.Drawing.Point start = new System.Drawing.Point(); ;

            //Erase selection rectangle
            if (HasSelection)
                DrawTrack(_selection);

            //Find the starting mouse position in the image
            if (_selectionStart.X == _selection.X)
                start.X = _selection.Right;
            else
                start.X = _selection.X;

            if (_selectionStart.Y == _selection.Y)
                start.Y = _selection.Bottom;
            else
                start.Y = _selection.Y;

			// The constrained path limits the square to the image bounds by itself, while the free
			// path clamps each axis separately.
			if(this.IsSelectionConstrained)
				point = ConstrainPoint(point);		
			else
				point = this.GetBoundCheckedPoint(point);

			//update selection
			this.SetSelection(_selectionStart,point);

			DrawTrack(_selection);
		}
		/// <summary>
		/// Turns the pointer into the far corner of a square anchored at _selectionStart. The side
		/// length is the shorter of the two distances, reduced on any side where the pointer has
		/// left ImageBounds. For example, with the anchor at (90,50), the pointer at (150,120) and
		/// the right bound at 100, the side is min(60,70) = 60, limited to 10, giving (100,60). The
		/// first move after a press, before any rectangle exists, is returned unchanged.
		/// </summary>
		private System.Drawing.Point ConstrainPoint(System.Drawing.Point point)
		{
			if (this.HasSelection)
			{
				System.Drawing.Rectangle bounds = ImageBounds;

				// The direction holds the sign of anchor minus pointer, so subtracting side times
				// direction steps from the anchor toward the pointer.
				System.Drawing.Point direction = GetDirection(point);
				int widthDist = System.Math.Abs(_selectionStart.X - point.X);
				int heightDist = System.Math.Abs(_selectionStart.Y - point.Y);

				int side = (widthDist<heightDist)?widthDist:heightDist;

				if (point.X > bounds.Right)
					side = (bounds.Right - _selectionStart.X)<side?(bounds.Right - _selectionStart.X):side;
				else if (bounds.Left > point.X)
					side = (_selectionStart.X - bounds.Left)<side?(_selectionStart.X - bounds.Left):side;


				if (point.Y > bounds.Bottom)
					side = (bounds.Bottom - _selectionStart.Y)<side?(bounds.Bottom - _selectionStart.Y):side;
				else if (bounds.Top > point.Y)
					side = (_selectionStart.Y - bounds.Top)<side?(_selectionStart.Y - bounds.Top):side;
  			

				point.X = _selectionStart.X - side*direction.X; 
				point.Y = _selectionStart.Y - side*direction.Y;              
			}  
			return point;
		}
        /// <summary>
        /// Gives -1, 0 or +1 per axis for anchor minus pointer; for example, anchor (50,50) and
        /// pointer (70,30) give (-1,1). A pointer level with the anchor on one axis gives 0 there,
        /// which collapses the square to zero size.
        /// </summary>
        private System.Drawing.Point GetDirection(System.Drawing.Point point)
        {
            System.Drawing.Point direction = new System.Drawing.Point(
                _selectionStart.X - point.X == 0 ? 0 : (_selectionStart.X - point.X) / System.Math.Abs(_selectionStart.X - point.X),
                _selectionStart.Y - point.Y == 0 ? 0 : (_selectionStart.Y - point.Y) / System.Math.Abs(_selectionStart.Y - point.Y));
            return direction;
        }
        private System.Drawing.Point AdjustPointForConstraint(System.Drawing.Point point)
        {
            if (this.HasSelection)
            {
                System.Drawing.Point pt = GetBoundCheckedPoint(point);
                System.Drawing.Rectangle rect = this.ImageBounds;

                int x = 0;
                int y = 0;

                System.Drawing.Point direction = GetDirection(pt);

                if (System.Math.Abs(pt.X - _selectionStart.X) > System.Math.Abs(pt.Y - _selectionStart.Y))
                {
                    x = System.Math.Abs(pt.X - _selectionStart.X);
                    y = System.Math.Abs(pt.X - _selectionStart.X);

                    pt.X = _selectionStart.X + direction.X * x;
                    pt.Y = _selectionStart.Y + direction.Y * y;
                }
                else if (System.Math.Abs(pt.X - _selectionStart.X) <= System.Math.Abs(pt.Y - _selectionStart.Y))
                {
                    x = System.Math.Abs(pt.Y - _selectionStart.Y);
                    y = System.Math.Abs(pt.Y - _selectionStart.Y);

                    pt.X = _selectionStart.X + direction.X * x;
                    pt.Y = _selectionStart.Y + direction.Y * y;
                }
                point = pt;
            }
            return point;
        }
        /// <summary>
        /// Clamps each axis into ImageBounds; Right and Bottom equal X+Width and Y+Height and are
        /// allowed. For example, with bounds (0,25,200,150), the point (250,10) becomes (200,25).
        /// </summary>
        private System.Drawing.Point GetBoundCheckedPoint(System.Drawing.Point point)
        {
            System.Drawing.Rectangle bounds = this.ImageBounds;
            if (bounds.Left > point.X)
                point.X = bounds.Left;
            else if (bounds.Right < point.X)
                point.X = bounds.Right;
            if (bounds.Top > point.Y)
                point.Y = bounds.Top;
            else if (bounds.Bottom < point.Y)
                point.Y = bounds.Bottom;
            return point;
        }

        private void MoveSelection(System.Drawing.Point start, System.Drawing.Point end)
        {
            //Compute distance to move
            int xdist = (end.X - start.X);
            int ydist = (end.Y - start.Y);
            if (_selection.Left  + xdist < this.ImageBounds.Left)
                xdist = this.ImageBounds.Left - _selection.Left;

            // Limits the step so the right edge stops at the image edge; for example, with the
            // selection's right edge at 180, the bounds' right edge at 200 and a step of 30, the
            // step becomes 20.
            if (_selection.Right + xdist > this.ImageBounds.Right)
            {
                Rectangle imgRect = this.ImageBounds;
                xdist = imgRect.Right - _selection.Right;
            }
            if (_selection.Top + ydist < this.ImageBounds.Top)
                ydist = this.ImageBounds.Top - _selection.Top;

            if (_selection.Bottom + ydist > this.ImageBounds.Bottom)
                ydist = this.ImageBounds.Bottom - _selection.Bottom;

            //Update selection rectable
            this.DrawTrack(_selection);
            this.SetSelection(new Rectangle( _selection.X + xdist, _selection.Y+ydist, _selection.Width, _selection.Height));
            this.DrawTrack(_selection);
            // The anchor moves to the pointer even when the step was limited, so the selection can
            // fall behind the pointer near an edge.
            _selectionStart = end;
        }
        /// <summary>
        /// DrawReversibleFrame works in screen coordinates and inverts the pixels under it, so
        /// drawing the same rectangle twice restores the screen.
        /// </summary>
        private void DrawTrack(System.Drawing.Rectangle rec)
        {
            System.Drawing.Rectangle rctScreen = this.RectangleToScreen(rec);
            System.Windows.Forms.ControlPaint.DrawReversibleFrame(rctScreen, this.SelectionColor,
                FrameStyle.Dashed);
        }
        private void DrawTrack(System.Drawing.Point p1, System.Drawing.Point p2)
        {
            //Translate client to client screen
            p1 = this.PointToScreen(p1);
            p2 = this.PointToScreen(p2);
            System.Drawing.Rectangle adjRec = new System.Drawing.Rectangle();
            if (p1.X < p2.X)
            {
                adjRec.X = p1.X;
                adjRec.Width = p2.X - p1.X;
            }
            else
            {
                adjRec.X = p2.X;
                adjRec.Width = p1.X - p2.X;
            }
            if (p1.Y < p2.Y)
            {
                adjRec.Y = p1.Y;
                adjRec.Height = p2.Y - p1.Y;
            }
            else
            {
                adjRec.Y = p2.Y;
                adjRec.Height = p1.Y - p2.Y;
            }
            System.Windows.Forms.ControlPaint.DrawReversibleFrame(adjRec, this.SelectionColor,
                FrameStyle.Dashed);
        }
        /// <summary>
        /// Rectangle.Contains excludes the right and bottom edges, so a press exactly on them does
        /// not start a selection.
        /// </summary>
        private void SetStartSelection(System.Drawing.Point pt)
        {
            if (_allowSelection)
            {
                if (this.ImageBounds.Contains(pt))
                {
                    _selectionInProgress = true;
                    _selectionStart = pt;
                }
            }
        }
        /// <summary>
        /// The previous rectangle is cleared first, and outside a drag only the new area is
        /// invalidated in addition.
        /// </summary>
        public void SetSelection(System.Drawing.Point start, System.Drawing.Point end)
        {
            this.ClearSelection();
            _selection = this.GetRectangle(start, end);
            //Invalidate the part of image that covers the selection
            if (!_selectionInProgress)
                this.Invalidate(_selection, true);
        }
        /// <summary>
        /// Shows the new rectangle only through the whole-control invalidation in ClearSelection,
        /// which is skipped while tracking or moving.
        /// </summary>
        public void SetSelection(System.Drawing.Rectangle rec)
        {
            this.ClearSelection();
            _selection = rec;
        }

        /// <summary>
        /// Skipped during a new drag or a move, where the reversible frames drawn directly on
        /// screen are what show the selection.
        /// </summary>
        public void ClearSelection()
        {
            _selection = new Rectangle();
            if (!_selectionInProgress && !_selectionMoveInProgress)
                this.Invalidate(true);
        }
        #endregion

        #region private properties

        /// <summary>
        /// Client area that the image actually covers. In Zoom mode it is the fitted rectangle, for
        /// example (0,50,200,100) for a 400x200 image in a 200x200 client. Every other mode returns
        /// the whole client rectangle, and with no image the result is empty, so SetStartSelection
        /// never arms.
        /// </summary>
        private Rectangle ImageBounds
        {
            get
            {
                if (Image != null)
                {

                    if (SizeMode == PictureBoxSizeMode.Zoom)
                    {
                        Rectangle imgRect = this.ClientRectangle;
                        float sw = 1;
                        float sh = 1;
                        float xImgRatio = (float)Image.Width / (float)Image.Height;
                        float xContRatio = (float)this.ClientRectangle.Width / (float)this.ClientRectangle.Height;
                        if (xImgRatio > xContRatio)
                        {
                            sw *= (float)Image.Width / (float)(this.Width);
                            float wr = (float)this.ClientRectangle.Width / (float)(Image.Width);
                            float hr = wr * Image.Height;
                            float wb = this.ClientRectangle.Height - hr;
                            imgRect.Height = imgRect.Height - (int)wb;
                            imgRect.Y = imgRect.Y + (int)(wb / 2);
                        }
                        else
                        {
                            sh *= (float)Image.Height / (float)(this.ClientRectangle.Height);
                            float wr = (float)this.ClientRectangle.Height / (float)(Image.Height);
                            float hr = wr * Image.Width;
                            float wb = this.ClientRectangle.Width - hr;
                            imgRect.Width = imgRect.Width - (int)wb;
                            imgRect.X = imgRect.X + (int)(wb / 2);
                        }
                        return imgRect;
                    }
                    else
                        return this.ClientRectangle;
                }
                else
                    return new Rectangle();
            }
        }
		#endregion

      }
}
