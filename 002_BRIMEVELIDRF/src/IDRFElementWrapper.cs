/*
 * Wraps one document element, or a not-yet-created element of a given type, together with a
 * TLocation, and works out where its editing handles and repaint rectangles fall.
 * ElementControlsLocation places a handle in document units, and returns null when that handle
 * does not apply. ElementControlsLocationToPaint calls it only as a gate, then rescales the
 * location by the scale factor and an offset and places the same handle in screen units.
 * Rectangle2Invalidate calls Rectangle2Refresh, which walks the pages and asks
 * Rectangle2RefreshByPage for each page slice, built from the TopLeft and BottomRight handles.
 * IsNew and Sizable decide which handles appear at all.
 */
using System;
using System.Drawing;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
	public class IDRFElementWrapper : IDisposable
	{
		/// <summary>
		/// Handle sizes come from the width and height of the image resources and are read once,
		/// when the type is first used.
		/// </summary>
		public static Size PlusSize = new Size(IDRF_Libs.Properties.Resources.Plus.Width, IDRF_Libs.Properties.Resources.Plus.Height);
		public static Size AnchorSize = new Size(IDRF_Libs.Properties.Resources.anchor.Width, IDRF_Libs.Properties.Resources.anchor.Height);
		public static Size MoveSize = new Size(IDRF_Libs.Properties.Resources.Move.Width, IDRF_Libs.Properties.Resources.Move.Height);
		public static Size ResizeBoxesSize = new Size(6, 6);

		/// <summary>
		/// Center and Right handles appear only when the element is taller than 50 units; Top and
		/// Bottom handles appear only when it is wider than 100.
		/// </summary>
		public const int MinElementHeight = 50;
		public const int MinElementWidth = 100;

		/// <summary>
		/// Makes Dispose run its body at most once.
		/// </summary>
		private bool m_IsDisposing;

		public int SelectedColIndex = -1;
		public int SelectedColumnOffset = 0;
		/// <summary>
		/// Stays null for wrappers built only from a type, and most methods below read it without a
		/// null check.
		/// </summary>
		public TLocation Location;
		public Type ElementType;
		public IDocumentElement IDRFSource;

		/// <summary>
		/// When true, Sizable returns false, so no handle is placed unless the caller passes
		/// ignorenew.
		/// </summary>
		public bool Simulating = false;
		public bool Changing = false;

		/// <summary>
		/// Builds a wrapper covering both the given location and the other wrapper's location. It
		/// shares the same IDRFSource object rather than a copy, so disposing either wrapper
		/// disposes the source seen by both.
		/// </summary>
		public IDRFElementWrapper(TLocation location, IDRFElementWrapper element)
		{
			Simulating = element.Simulating;
			ElementType = element.ElementType;
			IDRFSource = element.IDRFSource;
			Changing = true;

			Location = BuildWrappingLocation(location, element.Location);
		}
		/// <summary>
		/// Returns a location that encloses both inputs with a one-unit margin; a null input is
		/// replaced by a clone of the other one. Example: loc1 (top 10, left 20, bottom 50, right
		/// 80, pages 1–1) and loc2 (top 30, left 5, bottom 90, right 60, pages 1–2) give Left 5 and
		/// Right 80. Top is 10 because the start pages match, and Bottom is 90 from the later end
		/// page, so the result is (9, 4, 91, 81, 1, 2).
		/// </summary>
		private TLocation BuildWrappingLocation(TLocation loc1, TLocation loc2)
		{
			if (ReferenceEquals(loc1, null) && ReferenceEquals(loc2, null))
				return new TLocation(0, 0, 0, 0, 0, 0);
			else if (ReferenceEquals(loc1, null))
				return (loc2.Clone() as TLocation);
			else if (ReferenceEquals(loc2, null))
				return (loc1.Clone() as TLocation);
			else
			{
				float Left = loc1.Left < loc2.Left ? loc1.Left : loc2.Left;
				float Top;
				float Right = loc1.Right < loc2.Right ? loc2.Right : loc1.Right;
				float Bottom;
				int StartPage;
				int EndPage;

				// Top values are compared only on a shared start page; otherwise Top comes from
				// the location that starts on the earlier page, whatever its value.
				if (loc1.StartPage == loc2.StartPage)
				{
					StartPage = loc1.StartPage;
					Top = loc1.Top < loc2.Top ? loc1.Top : loc2.Top;
				}
				else
				{
					StartPage = (loc1.StartPage < loc2.StartPage ? loc1.StartPage : loc2.StartPage);
					Top = (loc1.StartPage < loc2.StartPage ? loc1.Top : loc2.Top);
				}
				if (loc1.EndPage == loc2.EndPage)
				{
					EndPage = loc1.EndPage;
					Bottom = (loc1.Bottom < loc2.Bottom ? loc2.Bottom : loc1.Bottom);
				}
				else
				{
					EndPage = (loc1.EndPage < loc2.EndPage ? loc2.EndPage : loc1.EndPage);
					Bottom = (loc1.EndPage < loc2.EndPage ? loc2.Bottom : loc1.Bottom);
				}

				// The six-argument constructor clamps to zero, so the margin is lost on an edge
				// already at 0.
				return new TLocation(Top - 1, Left - 1, Bottom + 1, Right + 1, StartPage, EndPage);
			}
		}

		/// <summary>
		/// A wrapper with no source and no location, for which IsNew returns true.
		/// </summary>
		public IDRFElementWrapper(Type type, bool simulation)
		{
			Simulating = simulation;
			ElementType = type;
			Location = null;
			IDRFSource = null;
			Changing = true;
		}
		/// <summary>
		/// Clones the location so that moving the wrapper does not change the caller's object; a
		/// null location throws here.
		/// </summary>
		public IDRFElementWrapper(Type type, TLocation location, bool simulation)
			: this(type, simulation)
		{
			Location = location.Clone() as TLocation;
		}
		/// <summary>
		/// Wraps an existing element with a copy of its location; Changing is false only on this
		/// path.
		/// </summary>
		public IDRFElementWrapper(IDocumentElement Source, bool simulation)
			: this(Source.GetType(), Source.Location, simulation)
		{
			IDRFSource = Source;
			Changing = false;
		}

		/// <summary>
		/// Returns the index of the table column whose left edge lies within 2 units of locI.Left,
		/// or -1. The scan starts at index 1, so the first column never matches, and a positive
		/// RepeatRange limits how many columns are scanned.
		/// </summary>
		public int GetActiveColumnIndex(TLocation locI)
		{
			if (IDRFSource != null && IDRFSource is TTable)
			{
				TTable tbl = IDRFSource as TTable;
				int cnt = tbl.RepeatRange > 0 ? tbl.RepeatRange : tbl.Cols.Count;
				for (int i = 1; i < cnt; i++)
					if (Math.Abs(locI.Left - tbl.Cols[i].Left) <= 2)
						return i;
			}
			return -1;
		}

		/// <summary>
		/// The sf parameter is the scale factor. Unless ignorenew is set, handles are placed only
		/// for existing, sizable elements that are not images or paragraphs. Sizes halved with
		/// integer division drop the remainder (6 / 2 = 3). Example TopRight: with Location top
		/// 100, right 300 and sf 1, the handle is (97, 297, 103, 303) on the start page.
		/// </summary>
		public TLocation ElementControlsLocation(General.ElementControls ControlType, float sf, bool ignorenew)
		{
			TLocation loc = null;
			if (ignorenew || (!IsNew() && !(IDRFSource is TImage) && !(IDRFSource is TParagraph) && Sizable()))
			{
				switch (ControlType)
				{
					case General.ElementControls.ConvertFromTable:
						// The plus handle is hidden only for tables that were created by border
						// and are also locked by column count.
						if (IDRFSource != null && IDRFSource is TTable)
							if (((IDRFSource as TTable).ReconstructionHints as TTableReconstructionHints).CreationMethod != TTableCreationMethod.ByBorder
								|| !((IDRFSource as TTable).ReconstructionHints as TTableReconstructionHints).LockByColCount)
							{
								// Dividing by sf keeps the corner margin at 10 once the location
								// is multiplied by sf for painting; for example, sf 2 gives 5.
								float MarginToCorner = 10 / sf;
								loc = new TLocation(
														Location.Top - (int)((PlusSize.Height / 2) * sf),
														Convert.ToInt32(Location.Left + MarginToCorner),
														Location.Top - (int)((PlusSize.Height / 2) * sf) + PlusSize.Height,
														Location.Left + Convert.ToInt32(MarginToCorner) + PlusSize.Width,
														Location.StartPage,
														Location.StartPage
												);
							}
						break;
					// Move-cell has no handle here, so null is returned.
					case General.ElementControls.MoveCell:
						break;
					case General.ElementControls.MoveItem:
						if (IDRFSource != null && ((IDRFSource is TTextBox) || (IDRFSource is TGraph)))
						{
							float MarginToCorner = 10 / sf;
							loc = new TLocation(
													Location.Top - (int)((MoveSize.Height / 2) * sf),
													Convert.ToInt32(Location.Left + MarginToCorner),
													Location.Top - (int)((MoveSize.Height / 2) * sf) + MoveSize.Height,
													Location.Left + Convert.ToInt32(MarginToCorner) + MoveSize.Width,
													Location.StartPage,
													Location.StartPage
											);
						}
						break;
					case General.ElementControls.Bottom:
						// Footers never get a bottom handle; it is placed on the end page.
						if (IDRFSource != null && Location.Width > MinElementWidth && !(IDRFSource is TFooter))
						{
							loc = new TLocation(
													Location.Bottom - (int)((ResizeBoxesSize.Height / 2) * sf),
													Location.Left + (int)(((Location.Width - ResizeBoxesSize.Width) / 2) * sf),
													Location.Bottom - (int)((ResizeBoxesSize.Height / 2) * sf) + ResizeBoxesSize.Height,
													Location.Left + (int)(((Location.Width - ResizeBoxesSize.Width) / 2) * sf) + ResizeBoxesSize.Width,
													Location.EndPage,
													Location.EndPage
											);
						}
						break;
					case General.ElementControls.BottomLeft:
						if (ignorenew || IDRFSource != null)
						{
							loc = new TLocation(
													Location.Bottom - (int)((ResizeBoxesSize.Height / 2) * sf),
													Location.Left - (int)((ResizeBoxesSize.Width / 2) * sf),
													Location.Bottom - (int)((ResizeBoxesSize.Height / 2) * sf) + ResizeBoxesSize.Height,
													Location.Left - (int)((ResizeBoxesSize.Width / 2) * sf) + ResizeBoxesSize.Width,
													Location.EndPage,
													Location.EndPage
											);
						}
						break;
					case General.ElementControls.BottomRight:
						if (ignorenew || IDRFSource != null)
						{
							loc = new TLocation(
													Location.Bottom - (int)((ResizeBoxesSize.Height / 2) * sf),
													Location.Right - (int)((ResizeBoxesSize.Width / 2) * sf),
													Location.Bottom - (int)((ResizeBoxesSize.Height / 2) * sf) + ResizeBoxesSize.Height,
													Location.Right - (int)((ResizeBoxesSize.Width / 2) * sf) + ResizeBoxesSize.Width,
													Location.EndPage,
													Location.EndPage
											);
						}
						break;
					case General.ElementControls.Center:
						// The Center handle sits on the midpoint of the left edge, and the Right
						// handle on the midpoint of the right edge; both need the element to fit
						// on one page.
						if (IDRFSource != null && Location.Height > MinElementHeight && IDRFSource != null && Location.StartPage == Location.EndPage)
						{
							loc = new TLocation(
													Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2) * sf),
													Location.Left - (int)((ResizeBoxesSize.Width / 2) * sf),
													Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2) * sf) + ResizeBoxesSize.Height,
													Location.Left - (int)((ResizeBoxesSize.Width / 2) * sf) + ResizeBoxesSize.Width,
													Location.StartPage,
													Location.StartPage
											);
						}
						break;
					case General.ElementControls.Right:
						if (IDRFSource != null && Location.Height > MinElementHeight && IDRFSource != null && Location.StartPage == Location.EndPage)
						{
							loc = new TLocation(
													Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2) * sf),
													Location.Right - (int)((ResizeBoxesSize.Width / 2) * sf),
													Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2) * sf) + ResizeBoxesSize.Height,
													Location.Right - (int)((ResizeBoxesSize.Width / 2) * sf) + ResizeBoxesSize.Width,
													Location.StartPage,
													Location.StartPage
											);
						}
						break;
					case General.ElementControls.Top:
						// Headers never get a top handle.
						if (IDRFSource != null && Location.Width > MinElementWidth && !(IDRFSource is THeader))
						{
							loc = new TLocation(
													Location.Top - (int)((ResizeBoxesSize.Height / 2) * sf),
													Location.Left + (int)(((Location.Width - ResizeBoxesSize.Width) / 2) * sf),
													Location.Top - (int)((ResizeBoxesSize.Height / 2) * sf) + ResizeBoxesSize.Height,
													Location.Left + (int)(((Location.Width - ResizeBoxesSize.Width) / 2) * sf) + ResizeBoxesSize.Width,
													Location.StartPage,
													Location.StartPage
											);
						}
						break;
					case General.ElementControls.TopLeft:
						if (ignorenew || IDRFSource != null)
						{
							loc = new TLocation(
													(int)(Location.Top - ResizeBoxesSize.Height / (2 * sf)),
													(int)(Location.Left - ResizeBoxesSize.Width / (2 * sf)),
													(int)(Location.Top - ResizeBoxesSize.Height / (2 * sf)) + ResizeBoxesSize.Height,
													(int)(Location.Left - ResizeBoxesSize.Width / (2 * sf)) + ResizeBoxesSize.Width,
													Location.StartPage, Location.StartPage
											);
						}
						break;
					case General.ElementControls.TopRight:
						if (ignorenew || IDRFSource != null)
						{
							loc = new TLocation(
													Location.Top - (int)((ResizeBoxesSize.Height / 2) * sf),
													Location.Right - (int)((ResizeBoxesSize.Width / 2) * sf),
													Location.Top - (int)((ResizeBoxesSize.Height / 2) * sf) + ResizeBoxesSize.Height,
													Location.Right - (int)((ResizeBoxesSize.Width / 2) * sf) + ResizeBoxesSize.Width,
													Location.StartPage,
													Location.StartPage
											);
						}
						break;
				}
			}
			return loc;
		}
		/// <summary>
		/// Returns null whenever ElementControlsLocation returns null. Otherwise it builds a
		/// screen-space copy of the location as (coordinate + offset) × sf, with negatives allowed,
		/// and places the handle there in unscaled pixel sizes. Example: Location top 100, left 50,
		/// OffsetI (10, 20) and sf 1.5 give a screen top of 180 and a left of 90, so the TopLeft
		/// handle is (177, 87, 183, 93).
		/// </summary>
		public TLocation ElementControlsLocationToPaint(General.ElementControls ControlType, float sf, PointF OffsetI, bool ignorenew)
		{
			TLocation loc = null;
			TLocation result = ElementControlsLocation(ControlType, sf, ignorenew);
			if (!ReferenceEquals(result, null))
			{
				if (ignorenew || (!IsNew() && !(IDRFSource is TImage) && !(IDRFSource is TParagraph) && Sizable()))
				{
					// This local shadows the field; this.Location stays in document units.
					TLocation Location = new TLocation(
								Convert.ToSingle((this.Location.Top + OffsetI.Y) * sf),
								Convert.ToSingle((this.Location.Left + OffsetI.X) * sf),
								Convert.ToSingle((this.Location.Bottom + OffsetI.Y) * sf),
								Convert.ToSingle((this.Location.Right + OffsetI.X) * sf),
								this.Location.StartPage,
								this.Location.EndPage, true
							);

					switch (ControlType)
					{
						case General.ElementControls.ConvertFromTable:
							if (IDRFSource is TTable)
							{
								// Here the margin is a fixed 10 screen units, because the location
								// is already scaled.
								int MarginToCorner = 10;

								loc = new TLocation(
										Location.Top - PlusSize.Height / 2,
										Location.Left + MarginToCorner,
										Location.Top - PlusSize.Height / 2 + PlusSize.Height,
										Location.Left + MarginToCorner + PlusSize.Width,
										Location.StartPage, Location.StartPage, true
									);
							}
							break;
						case General.ElementControls.MoveCell:
							break;
						case General.ElementControls.MoveItem:
							if ((IDRFSource is TTextBox) || (IDRFSource is TGraph))
							{
								int MarginToCorner = 10;

								loc = new TLocation(
										Location.Top - MoveSize.Height / 2,
										Location.Left + MarginToCorner,
										Location.Top - MoveSize.Height / 2 + MoveSize.Height,
										Location.Left + MarginToCorner + MoveSize.Width,
										Location.StartPage, Location.StartPage, true
									);
							}
							break;
						case General.ElementControls.Bottom:
							if (Location.Width > MinElementWidth && !(IDRFSource is TFooter))
								loc = new TLocation(
										Location.Bottom - ResizeBoxesSize.Height / 2,
										Location.Left + (int)((Location.Width - ResizeBoxesSize.Width) / 2),
										Location.Bottom - ResizeBoxesSize.Height / 2 + ResizeBoxesSize.Height,
										Location.Left + (int)((Location.Width - ResizeBoxesSize.Width) / 2) + ResizeBoxesSize.Width,
										Location.EndPage, Location.EndPage, true
									);
							break;
						case General.ElementControls.BottomLeft:
							if (ignorenew || IDRFSource != null)
								loc = new TLocation(
										Location.Bottom - ResizeBoxesSize.Height / 2,
										Location.Left - ResizeBoxesSize.Width / 2,
										Location.Bottom - ResizeBoxesSize.Height / 2 + ResizeBoxesSize.Height,
										Location.Left - ResizeBoxesSize.Width / 2 + ResizeBoxesSize.Width,
										Location.EndPage, Location.EndPage, true
									);
							break;
						case General.ElementControls.BottomRight:
							if (ignorenew || IDRFSource != null)
								loc = new TLocation(
										Location.Bottom - ResizeBoxesSize.Height / 2,
										Location.Right - ResizeBoxesSize.Width / 2,
										Location.Bottom - ResizeBoxesSize.Height / 2 + ResizeBoxesSize.Height,
										Location.Right - ResizeBoxesSize.Width / 2 + ResizeBoxesSize.Width,
										Location.EndPage, Location.EndPage, true
									);
							break;
						case General.ElementControls.Center:
							if (Location.Height > MinElementHeight && IDRFSource != null && Location.StartPage == Location.EndPage)
								loc = new TLocation(
										Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2)),
										Location.Left - ResizeBoxesSize.Width / 2,
										Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2)) + ResizeBoxesSize.Height,
										Location.Left - ResizeBoxesSize.Width / 2 + ResizeBoxesSize.Width,
										Location.StartPage, Location.StartPage, true
									);
							break;
						case General.ElementControls.Right:
							if (Location.Height > MinElementHeight && IDRFSource != null && Location.StartPage == Location.EndPage)
								loc = new TLocation(
										Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2)),
										Location.Right - ResizeBoxesSize.Width / 2,
										Location.Top + (int)(((Location.Height - ResizeBoxesSize.Height) / 2)) + ResizeBoxesSize.Height,
										Location.Right - ResizeBoxesSize.Width / 2 + ResizeBoxesSize.Width,
										Location.StartPage, Location.StartPage, true
									);
							break;
						case General.ElementControls.Top:
							if (Location.Width > MinElementWidth && !(IDRFSource is THeader))
								loc = new TLocation(
										Location.Top - ResizeBoxesSize.Height / 2,
										Location.Left + (int)((Location.Width - ResizeBoxesSize.Width) / 2),
										Location.Top - ResizeBoxesSize.Height / 2 + ResizeBoxesSize.Height,
										Location.Left + (int)((Location.Width - ResizeBoxesSize.Width) / 2) + ResizeBoxesSize.Width,
										Location.StartPage, Location.StartPage, true
									);
							break;
						case General.ElementControls.TopLeft:
							if (ignorenew || IDRFSource != null)
								loc = new TLocation(
										Location.Top - ResizeBoxesSize.Height / 2,
										Location.Left - ResizeBoxesSize.Width / 2,
										Location.Top - ResizeBoxesSize.Height / 2 + ResizeBoxesSize.Height,
										Location.Left - ResizeBoxesSize.Width / 2 + ResizeBoxesSize.Width,
										Location.StartPage, Location.StartPage, true
									);
							break;
						case General.ElementControls.TopRight:
							if (ignorenew || IDRFSource != null)
								loc = new TLocation(
										Location.Top - ResizeBoxesSize.Height / 2,
										Location.Right - ResizeBoxesSize.Width / 2,
										Location.Top - ResizeBoxesSize.Height / 2 + ResizeBoxesSize.Height,
										Location.Right - ResizeBoxesSize.Width / 2 + ResizeBoxesSize.Width,
										Location.StartPage, Location.StartPage, true
									);
							break;
					}
				}
				return loc;
			}
			else
				return null;
		}

		/// <summary>
		/// Returns the screen rectangle of this element's slice on one page, or null when the page
		/// is outside StartPage..EndPage. PrevBottomC is the screen y where the page begins. The
		/// start page is clipped so its top is no higher than the page start, the end page is
		/// clipped to the page bottom (PrevBottomC + page height × sf), and middle pages span the
		/// whole page. Height is then clipped to the container height and width to the page width.
		/// </summary>
		public RectangleF? Rectangle2RefreshByPage(TPage page, float PrevBottomC, PointF OffsetI, float sf, float ContainerHeightC)
		{
			if ((page.Index < Location.StartPage) || (page.Index > Location.EndPage))
				return null;

			float Left, Top, W, H;
			// OffsetI is a struct parameter, so this changes only the local copy; for example,
			// PrevBottomC 600 with sf 1.5 gives 400.
			OffsetI.Y = Convert.ToInt32(Convert.ToSingle(PrevBottomC) / sf);
			// Passing ignorenew as true means both handles are always built, so neither result is
			// null, and they widen the box by half a resize box.
			TLocation topLeft = this.ElementControlsLocationToPaint(General.ElementControls.TopLeft, sf, OffsetI, true);
			TLocation bottomRight = this.ElementControlsLocationToPaint(General.ElementControls.BottomRight, sf, OffsetI, true);
			Left = topLeft.Left;
			W = bottomRight.Right - topLeft.Left;

			if (Location.StartPage == Location.EndPage)
			{
				Top = Math.Max(topLeft.Top, PrevBottomC);
				H = Math.Min(bottomRight.Bottom, (PrevBottomC + page.Height * sf)) - Top;
			}
			else
			{
				Top = ((page.Index == Location.StartPage) ? Math.Max(topLeft.Top, PrevBottomC) : PrevBottomC);
				H = ((page.Index == Location.EndPage) ? Math.Min(bottomRight.Bottom, (PrevBottomC + page.Height * sf)) : (PrevBottomC + page.Height * sf)) - Top;
			}
			if ((Top + H) > ContainerHeightC)
				H = ContainerHeightC - Top;
			if ((Left + W) > page.Width * sf)
				W = page.Width * sf - Left;
			return new RectangleF(Left, Top, W, H);
		}
		/// <summary>
		/// Joins the per-page slices over the pages of FullRegionI into one rectangle. ScaleBy is a
		/// percentage, so 150 gives sf 1.5. PrevBottomC starts at -(FullRegionI.Top × sf) and grows
		/// by each scaled page height plus 2. Top is taken only from the element's start page and
		/// Bottom only from its end page, so each stays 0 when that page lies outside the region.
		/// </summary>
		public RectangleF? Rectangle2Refresh(TLocation FullRegionI, int ScaleBy, Size SizeC, TDocument doc)
		{
			// Returns null when the region and the element share no page.
			if (FullRegionI.StartPage > Location.EndPage || FullRegionI.EndPage < Location.StartPage)
				return null;

			RectangleF? res;
			TPage page;
			float sf = Convert.ToSingle(ScaleBy) / 100;
			Point OffsetI = new Point(-(int)FullRegionI.Left, (int)FullRegionI.Top);

			int PrevBottomC = -(int)(OffsetI.Y * sf);
			int ContainerHeightC = (int)(OffsetI.X * sf);
			// Left starts at int.MaxValue so that the first Math.Min takes a real slice's value.
			float Left = int.MaxValue, Right = 0, Top = 0, Bottom = 0;
			for (int i = FullRegionI.StartPage; i <= FullRegionI.EndPage; i++)
			{
				page = doc.GetPage(i);
				res = Rectangle2RefreshByPage(page, PrevBottomC, OffsetI, sf, SizeC.Height);
				if (res.HasValue)
				{
					if (i == Location.StartPage)
						Top = res.Value.Top;
					Left = Math.Min(res.Value.Left, Left);
					Right = Math.Max(res.Value.Right, Right);
					if (i == Location.EndPage)
						Bottom = res.Value.Bottom;
				}
				OffsetI.Y = Convert.ToInt32(Convert.ToSingle(PrevBottomC) / sf);
				// Adds 2 screen units between consecutive pages.
				PrevBottomC += (int)(page.Height * sf) + 2;
			}
			return new RectangleF(Left, Top, Right - Left, Bottom - Top);
		}
		/// <summary>
		/// Rounds the refresh rectangle inward to whole pixels: left and top are raised with
		/// Ceiling, right and bottom are lowered with Floor. With no overlap it returns an empty
		/// rectangle at the origin.
		/// </summary>
		public Rectangle Rectangle2Invalidate(TLocation FullRegionI, int ScaleBy, Size SizeC, TDocument doc)
		{
			int x = 0, y = 0, w = 0, h = 0;

			RectangleF? rec = Rectangle2Refresh(FullRegionI, ScaleBy, SizeC, doc);
			if (rec.HasValue)
			{
				x = (int)Math.Ceiling(rec.Value.Left);
				y = (int)Math.Ceiling(rec.Value.Top);
				w = (int)Math.Floor(rec.Value.Right);
				h = (int)Math.Floor(rec.Value.Bottom);
			}
			return new Rectangle(x, y, w - x, h - y);
		}

		public bool IsNew()
		{
			return IDRFSource == null;
		}
		/// <summary>
		/// Returns false for simulated wrappers, for later runs (a multirun element with a previous
		/// sibling, or a table with PrevSimilar), and for images and paragraphs. A new wrapper that
		/// is not simulating returns true.
		/// </summary>
		public bool Sizable()
		{
			if ((Simulating == true) ||
				((IDRFSource is IMultirunElement) && ((IDRFSource as IMultirunElement).PreviousSibling != null)) ||
				((IDRFSource is TTable) && ((IDRFSource as TTable).PrevSimilar != null)) ||
				(IDRFSource is TImage) || (IDRFSource is TParagraph))
				return false;
			return true;
		}
		/// <summary>
		/// True only when the element is sizable and has a source.
		/// </summary>
		public bool Deletable()
		{
			return !(!Sizable() || IDRFSource == null);
		}
		/// <summary>
		/// True for tables, keywords, meta tags and anchors.
		/// </summary>
		public bool ShowBorders()
		{
			if (IDRFSource != null && (((IDRFSource is TTable) || (IDRFSource is TKeyword) || (IDRFSource is TMetaTag)) || (IDRFSource is TAnchor)))
				return true;
			return false;
		}

		/// <summary>
		/// Grows the location by half a resize box × sf with float division (sf 2 gives dx 6), then
		/// rounds each edge inward to a whole number; negatives are kept.
		/// </summary>
		public TLocation GetLocationToTrimElements(float sf)
		{
			float dx = ResizeBoxesSize.Height / 2f * sf;
			TLocation loc = new TLocation(
				(float)Math.Ceiling(Location.Top - dx),
				(float)Math.Ceiling(Location.Left - dx),
				(float)Math.Floor(Location.Bottom + dx),
				(float)Math.Floor(Location.Right + dx),
				Location.StartPage, Location.EndPage,
				true);
			return loc;
		}

		/// <summary>
		/// Disposes the wrapped source and clears both references; any exception thrown during this
		/// is swallowed.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (m_IsDisposing)
					return;
				m_IsDisposing = true;
				if (IDRFSource != null)
				{
					IDRFSource.Dispose();
					IDRFSource = null;
				}
				Location = null;
			}
			catch {	}
		}
	}
}
