/*
 * Represents a graph region of a document as an element that sits in the document's element tree
 * and in chains of multirun siblings, renders its own PNG image on demand, and round-trips through
 * a tagged binary format. The image getters paint the graph's Location region through the parent
 * document's Visualizator into a bitmap and cache the PNG in m_graphImage. ToArray writes a
 * header, a primary section of value fields and a secondary section of name references. FromArray
 * reverses this, resolving each name through the binary processor or enrolling it for later
 * linking. Renaming keeps the document's names and the siblings' back-links in step.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using BRIMEVEL.General;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using BRIMEVEL.COMMON.BinaryFormat;
namespace BRIMEVEL.IDRF
{
	[Serializable]
	public class TGraph : IDocumentElement, ISaveable, IDisposable, IReconstructableType, INativeElement, IMultirunElement
	{
		private IDocumentElement m_parentElement;

		private TLocation m_location;

		private TDocument m_parent;

		private TElementFlags m_elementFlags;

		/// <summary>
		/// Cached PNG from the most recent rendering. Each image getter call disposes the old
		/// stream before storing a new one, and Dispose releases it.
		/// </summary>
		private PNGMemoryStream m_graphImage;

		private string m_caption;

		private string m_scaleX;

		private string m_scaleY;

		private string m_name;

		private float m_angle;

		/// <summary>
		/// Starts at 0 and is written by ToArray. FromArray requires it to be present but does not
		/// copy it onto the rebuilt graph.
		/// </summary>
		private int m_cellIndex;

		private TAnchor m_upperAnchor;

		private TAnchor m_lowerAnchor;

		/// <summary>
		/// Sibling links are held as wrappers rather than direct references, so a neighbour can be
		/// reached by name through the document and restored when it is needed.
		/// </summary>
		private TElementWrapper m_previousSibling;

		private TElementWrapper m_nextSibling;

		private T2DNode m_TreeNode;

		/// <summary>
		/// Rendering scale, 1 by default. ScreenShot multiplies the region's size by it directly,
		/// and GraphImage renders at twice this scale.
		/// </summary>
		private float m_sf;

		private bool m_isManuallyCreated;

		private TGenericReconstructionHints m_ReconstructionHints;

		/// <summary>
		/// Makes Dispose run its cleanup once; later calls do nothing.
		/// </summary>
		private bool m_IsDisposing;

		public const string IndexingNamePrefix = "TGraph_";

		public int ElementLevel
		{
			get
			{
				return -1;
			}
		}

		public bool IsManuallyCreated
		{
			get
			{
				return this.m_isManuallyCreated;
			}
			set
			{
				this.m_isManuallyCreated = value;
			}
		}

		public IReconstructionHints ReconstructionHints
		{
			get
			{
				return this.m_ReconstructionHints;
			}
			set
			{
				this.m_ReconstructionHints = (value as TGenericReconstructionHints);
			}
		}

		public IDocumentElement ParentElement
		{
			get
			{
				return this.m_parentElement;
			}
			set
			{
				this.m_parentElement = value;
			}
		}

		public TElementFlags ElementFlags
		{
			get
			{
				return this.m_elementFlags;
			}
			set
			{
				this.m_elementFlags = value;
			}
		}

		public TAnchor UpperAnchor
		{
			get
			{
				return this.m_upperAnchor;
			}
			set
			{
				this.m_upperAnchor = value;
			}
		}

		public TAnchor LowerAnchor
		{
			get
			{
				return this.m_lowerAnchor;
			}
			set
			{
				this.m_lowerAnchor = value;
			}
		}

		public float Angle
		{
			get
			{
				return this.m_angle;
			}
			set
			{
				this.m_angle = value;
			}
		}

		public TLocation Location
		{
			get
			{
				return this.m_location;
			}
			set
			{
				this.m_location = value;
			}
		}

		public TDocument Parent
		{
			get
			{
				return this.m_parent;
			}
			set
			{
				this.m_parent = value;
			}
		}

		public PNGMemoryStream GraphImage
		{
			// Re-renders on every read at twice the scale factor. With m_sf = 1 this passes 1 *
			// 100 * 2 = 200, so a 300 x 150 region becomes a 600 x 300 PNG. Convert.ToInt32 rounds
			// to the nearest integer rather than truncating.
			get
			{
				this.AssociateGraphImageFromScreenshot(Convert.ToInt32(this.m_sf * 100f * 2f));
				return this.m_graphImage;
			}
		}

		public PNGMemoryStream ScreenShot
		{
			// Re-renders on every read at exactly the scale factor, into a 24-bit RGB bitmap. When
			// rendering fails or is skipped, the getter returns whatever m_graphImage already
			// holds, which may be null.
			get
			{
				this.AssociateGraphImageFromScreenshot();
				return this.m_graphImage;
			}
		}

		public float GraphScaleFactor
		{
			get
			{
				return this.m_sf;
			}
			set
			{
				this.m_sf = value;
			}
		}

		public string Caption
		{
			get
			{
				return this.m_caption;
			}
			set
			{
				this.m_caption = value;
			}
		}

		public string ScaleX
		{
			get
			{
				return this.m_scaleX;
			}
			set
			{
				this.m_scaleX = value;
			}
		}

		public string ScaleY
		{
			get
			{
				return this.m_scaleY;
			}
			set
			{
				this.m_scaleY = value;
			}
		}

		public string Name
		{
			get
			{
				return this.m_name;
			}
			// Only a graph attached to the tree (TreeNode set) is renamed in the document and its
			// siblings. ChangeName runs before the assignment because it still needs the old name;
			// the sibling update runs after it so the siblings see the new name.
			set
			{
				if (this.TreeNode != null)
				{
					this.Parent.ChangeName(this.m_name, value);
				}
				this.m_name = value;
				if (this.TreeNode != null)
				{
					this.ChangeNameInMultirun(value);
				}
			}
		}

		public string SetNameCheckDuplicate
		{
			get
			{
				return this.m_name;
			}
			// The new name is ignored without any error when the parent document already holds it.
			// m_parent must be set, because ContainsName is called before anything else.
			set
			{
				if (this.m_parent.ContainsName(value))
				{
					return;
				}
				if (this.TreeNode != null)
				{
					this.Parent.ChangeName(this.m_name, value);
				}
				this.m_name = value;
				if (this.TreeNode != null)
				{
					this.ChangeNameInMultirun(value);
				}
			}
		}

		public IDocumentElement PreviousSibling
		{
			get
			{
				// Resolves the wrapper to the live element on every read; a null wrapper means
				// there is no previous sibling.
				return (this.m_previousSibling == null) ? null : this.m_previousSibling.GetElement();
			}
			// A null value clears the link. Any other element is wrapped together with this
			// graph's document so that it can later be resolved by name.
			set
			{
				TGraph target = this;
				TElementWrapper wrapper;
				if (value == null)
				{
					wrapper = null;
				}
				else
				{
					wrapper = new TElementWrapper(value, this.m_parent);
					this.m_previousSibling = wrapper;
				}
				target.m_previousSibling = wrapper;
			}
		}

		public IDocumentElement NextSibling
		{
			get
			{
				return (this.m_nextSibling == null) ? null : this.m_nextSibling.GetElement();
			}
			set
			{
				TGraph target = this;
				TElementWrapper wrapper;
				if (value == null)
				{
					wrapper = null;
				}
				else
				{
					wrapper = new TElementWrapper(value, this.m_parent);
					this.m_nextSibling = wrapper;
				}
				target.m_nextSibling = wrapper;
			}
		}

		public TElementWrapper PrevSiblingEW
		{
			get
			{
				return this.m_previousSibling;
			}
			set
			{
				this.m_previousSibling = value;
			}
		}

		public TElementWrapper NextSiblingEW
		{
			get
			{
				return this.m_nextSibling;
			}
			set
			{
				this.m_nextSibling = value;
			}
		}

		/// <summary>
		/// The first graph in a multirun chain is its own base. Any later graph looks up the
		/// chain's first member by name in the parent document.
		/// </summary>
		public IMultirunElement MRBaseElement()
		{
			IMultirunElement result;
			if (this.PrevSiblingEW == null)
			{
				result = this;
			}
			else
			{
				result = this.m_parent.GetGraph(TElementWrapper.FirstSiblingName(this));
			}
			return result;
		}

		public T2DNode TreeNode
		{
			get
			{
				return this.m_TreeNode;
			}
			set
			{
				this.m_TreeNode = value;
			}
		}

		/// <summary>
		/// Builds tree nodes from the top edge and start page, or the bottom edge and end page, of
		/// the current Location.
		/// </summary>
		public InternalNode OldNodeBegin
		{
			get
			{
				return new InternalNode(this.Location.Top, this.Location.StartPage, this.Parent);
			}
		}

		public InternalNode OldNodeEnd
		{
			get
			{
				return new InternalNode(this.Location.Bottom, this.Location.EndPage, this.Parent);
			}
		}

		internal void SetParent(TDocument doc)
		{
			this.m_parent = doc;
		}

		public override string ToString()
		{
			return this.Name;
		}

		/// <summary>
		/// Renders the Location region through the document's visualizer at scaleBy percent, e.g.
		/// 150 gives a scale of 1.5 and a bitmap 1.5 times the region's size. Rendering only
		/// happens when the document has more pages than Location.EndPage. A zero-sized region
		/// makes the Bitmap constructor throw. Every exception is swallowed, so a failed render
		/// leaves m_graphImage as it stood when the failure occurred.
		/// </summary>
		private void AssociateGraphImageFromScreenshot(int scaleBy)
		{
			try
			{
				if (this.Parent != null && this.Parent.PagesCount > this.Location.EndPage)
				{
					float scale = Convert.ToSingle(scaleBy) / 100f;
					using (Bitmap bitmap = new Bitmap((int)((this.Location.Right - this.Location.Left) * scale), (int)((this.Location.Bottom - this.Location.Top) * scale)))
					{
						using (VisualizationProcessor.CanvasPaintEventArgs canvasPaintEventArgs = new VisualizationProcessor.CanvasPaintEventArgs())
						{
							canvasPaintEventArgs.ObjCanvasPaint = ObjectsCanvasPaint.ForScreenshots;
							canvasPaintEventArgs.ContainerSizeC = new Size(bitmap.Width, bitmap.Height);
							canvasPaintEventArgs.ClipRectangle = new Rectangle(0, 0, canvasPaintEventArgs.ContainerSizeC.Width, canvasPaintEventArgs.ContainerSizeC.Height);
							canvasPaintEventArgs.ScaleBy = (float)scaleBy;
							using (canvasPaintEventArgs.Graphics = Graphics.FromImage(bitmap))
							{
								canvasPaintEventArgs.Graphics.SetClip(canvasPaintEventArgs.ClipRectangle);
								canvasPaintEventArgs.ScrShotOptions = ScreenshotOptions.None;
								canvasPaintEventArgs.Type = PainterType.Screenshot;
								canvasPaintEventArgs.PaintHF = false;
								// Region limits painting to this graph's rectangle, and the clip
								// rectangle limits it to the bitmap's extent.
								canvasPaintEventArgs.Region = this.m_location;
								this.Parent.Visualizator.PaintFullCanvas(canvasPaintEventArgs);
								canvasPaintEventArgs.Graphics.Dispose();
								using (PNGMemoryStream pngStream = new PNGMemoryStream())
								{
									bitmap.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
									if (this.m_graphImage != null)
									{
										this.m_graphImage.Dispose();
										this.m_graphImage = null;
									}
									// The PNG bytes are copied into a separate stream, so the
									// cached image outlives the temporary stream that the using
									// block disposes.
									this.m_graphImage = new PNGMemoryStream(pngStream.ToArray());
									pngStream.Dispose();
									bitmap.Dispose();
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Same rendering as the scaled overload, but it sizes the bitmap by m_sf, passes m_sf *
		/// 100 as the percentage, and saves the PNG straight into the new cached stream.
		/// </summary>
		private void AssociateGraphImageFromScreenshot()
		{
			try
			{
				if (this.Parent != null && this.Parent.PagesCount > this.Location.EndPage)
				{
					using (Image image = new Bitmap((int)((this.Location.Right - this.Location.Left) * this.m_sf), (int)((this.Location.Bottom - this.Location.Top) * this.m_sf), System.Drawing.Imaging.PixelFormat.Format24bppRgb))
					{
						using (VisualizationProcessor.CanvasPaintEventArgs canvasPaintEventArgs = new VisualizationProcessor.CanvasPaintEventArgs())
						{
							canvasPaintEventArgs.ObjCanvasPaint = ObjectsCanvasPaint.ForScreenshots;
							canvasPaintEventArgs.ContainerSizeC = new Size(image.Width, image.Height);
							canvasPaintEventArgs.ClipRectangle = new Rectangle(0, 0, canvasPaintEventArgs.ContainerSizeC.Width, canvasPaintEventArgs.ContainerSizeC.Height);
							canvasPaintEventArgs.ScaleBy = this.m_sf * 100f;
							using (canvasPaintEventArgs.Graphics = Graphics.FromImage(image))
							{
								canvasPaintEventArgs.Graphics.SetClip(canvasPaintEventArgs.ClipRectangle);
								canvasPaintEventArgs.ScrShotOptions = ScreenshotOptions.None;
								canvasPaintEventArgs.Type = PainterType.Screenshot;
								canvasPaintEventArgs.PaintHF = false;
								canvasPaintEventArgs.Region = this.m_location;
								this.Parent.Visualizator.PaintFullCanvas(canvasPaintEventArgs);
								canvasPaintEventArgs.Dispose();
								if (this.m_graphImage != null)
								{
									this.m_graphImage.Dispose();
									this.m_graphImage = null;
								}
								this.m_graphImage = new PNGMemoryStream();
								image.Save(this.m_graphImage, System.Drawing.Imaging.ImageFormat.Png);
								image.Dispose();
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Linear search of the installed GDI+ encoders for an exact MIME type match, such as
		/// "image/png". Returns null when no encoder matches.
		/// </summary>
		public static ImageCodecInfo GetEncoderInfo(string encoderName)
		{
			ImageCodecInfo[] imageEncoders = ImageCodecInfo.GetImageEncoders();
			if (imageEncoders != null)
			{
				foreach (ImageCodecInfo imageCodecInfo in imageEncoders)
				{
					if (imageCodecInfo.MimeType == encoderName)
					{
						return imageCodecInfo;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Parent must be non-null, because the default name comes from the document. The creation
		/// boundaries record the rectangle the graph was first created with, independent of later
		/// Location changes.
		/// </summary>
		public TGraph(TLocation Location, TDocument Parent)
		{
			this.m_elementFlags = new TElementFlags(this);
			this.m_parent = Parent;
			this.m_name = Parent.GetNewName(this);
			this.m_location = Location;
			this.m_previousSibling = null;
			this.m_nextSibling = null;
			this.m_sf = 1f;
			this.m_cellIndex = 0;
			this.m_isManuallyCreated = false;
			this.m_ReconstructionHints = new TGenericReconstructionHints();
			this.m_ReconstructionHints.CreationBoundaries = new TCreationBoundaries(Location.Left, Location.Top, Location.Right, Location.Bottom);
		}

		/// <summary>
		/// Strings are encoded as UTF-16, and a null string or object becomes a zero-length
		/// element. Every element is laid out as a 4-byte tag, a 4-byte length and then the data.
		/// The anchors and the parent element are stored only by name in the secondary section, so
		/// FromArray can resolve them or defer them. m_name must be non-null, because its bytes are
		/// taken without a null check.
		/// </summary>
		public byte[] ToArray()
		{
			ElementWriter elementWriter = new ElementWriter();
			byte[] locationBytes = this.m_location.ToArray();
			byte[] flagsBytes = this.m_elementFlags.ToArray();
			byte[] captionBytes;
			if (this.m_caption != null)
			{
				captionBytes = System.Text.Encoding.Unicode.GetBytes(this.m_caption);
			}
			else
			{
				captionBytes = new byte[0];
			}
			byte[] scaleXBytes;
			if (this.m_scaleX != null)
			{
				scaleXBytes = System.Text.Encoding.Unicode.GetBytes(this.m_scaleX);
			}
			else
			{
				scaleXBytes = new byte[0];
			}
			byte[] scaleYBytes;
			if (this.m_scaleY != null)
			{
				scaleYBytes = System.Text.Encoding.Unicode.GetBytes(this.m_scaleY);
			}
			else
			{
				scaleYBytes = new byte[0];
			}
			// The scale factor is stored as text formatted with the invariant culture. FromArray
			// falls back to 1 when that text cannot be parsed.
			byte[] scaleFactorBytes = System.Text.Encoding.Unicode.GetBytes(this.m_sf.ToString(CultureInfo.InvariantCulture));
			byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(this.m_name);
			byte[] angleBytes = BitConverter.GetBytes(this.m_angle);
			byte[] cellIndexBytes = BitConverter.GetBytes(this.m_cellIndex);
			byte[] manuallyCreatedBytes = BitConverter.GetBytes(this.m_isManuallyCreated);
			byte[] hintsBytes;
			if (this.m_ReconstructionHints != null)
			{
				hintsBytes = this.m_ReconstructionHints.ToArray();
			}
			else
			{
				hintsBytes = new byte[0];
			}
			byte[] upperAnchorBytes;
			if (this.m_upperAnchor != null)
			{
				upperAnchorBytes = System.Text.Encoding.Unicode.GetBytes(this.m_upperAnchor.Name);
			}
			else
			{
				upperAnchorBytes = new byte[0];
			}
			byte[] lowerAnchorBytes;
			if (this.m_lowerAnchor != null)
			{
				lowerAnchorBytes = System.Text.Encoding.Unicode.GetBytes(this.m_lowerAnchor.Name);
			}
			else
			{
				lowerAnchorBytes = new byte[0];
			}
			byte[] previousSiblingBytes;
			if (this.m_previousSibling != null)
			{
				previousSiblingBytes = this.m_previousSibling.ToArray();
			}
			else
			{
				previousSiblingBytes = new byte[0];
			}
			byte[] nextSiblingBytes;
			if (this.m_nextSibling != null)
			{
				nextSiblingBytes = this.m_nextSibling.ToArray();
			}
			else
			{
				nextSiblingBytes = new byte[0];
			}
			byte[] parentElementBytes;
			if (this.m_parentElement != null)
			{
				parentElementBytes = System.Text.Encoding.Unicode.GetBytes(this.m_parentElement.Name);
			}
			else
			{
				parentElementBytes = new byte[0];
			}
			int primaryLength = elementWriter.GetExpectedBufferLength(new byte[][]
			{
				locationBytes,
				flagsBytes,
				captionBytes,
				scaleXBytes,
				scaleYBytes,
				nameBytes,
				angleBytes,
				cellIndexBytes,
				manuallyCreatedBytes,
				hintsBytes,
				previousSiblingBytes,
				nextSiblingBytes,
				scaleFactorBytes
			});
			int secondaryLength = elementWriter.GetExpectedBufferLength(new byte[][]
			{
				upperAnchorBytes,
				lowerAnchorBytes,
				parentElementBytes
			});
			byte[] result = elementWriter.AllocateMemory(primaryLength, secondaryLength);
			elementWriter.SetRunningOffset(0);
			// The header takes the first 20 bytes. FromArray reads the type tag at offset 0, the
			// primary length at +4 and the secondary length at +8.
			elementWriter.WriteHeader(result, 385875968, primaryLength, secondaryLength, this.Location.StartPage, this.Location.EndPage);
			elementWriter.SetRunningOffset(20);
			elementWriter.WriteDataElement(locationBytes, result, 100663296);
			elementWriter.WriteDataElement(flagsBytes, result, 83886080);
			elementWriter.WriteDataElement(captionBytes, result, 386007040);
			elementWriter.WriteDataElement(scaleXBytes, result, 386072576);
			elementWriter.WriteDataElement(scaleYBytes, result, 386138112);
			elementWriter.WriteDataElement(scaleFactorBytes, result, 386158592);
			elementWriter.WriteDataElement(nameBytes, result, 386203648);
			elementWriter.WriteDataElement(angleBytes, result, 386269440);
			elementWriter.WriteDataElement(cellIndexBytes, result, 386334720);
			elementWriter.WriteDataElement(manuallyCreatedBytes, result, 386400256);
			elementWriter.WriteDataElement(hintsBytes, result, 184549376);
			elementWriter.WriteDataElement(previousSiblingBytes, result, 400556286);
			elementWriter.WriteDataElement(nextSiblingBytes, result, 400556287);
			// The secondary section begins immediately after the primary one; FromArray looks for
			// it at the same boundary.
			elementWriter.SetRunningOffset(20 + primaryLength);
			elementWriter.WriteDataElement(upperAnchorBytes, result, 399507456);
			elementWriter.WriteDataElement(lowerAnchorBytes, result, 399572992);
			elementWriter.WriteDataElement(parentElementBytes, result, 401604608);
			return result;
		}

		internal static TGraph FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
		{
			return TGraph.FromArray(Buffer, BinRes, 0, Buffer.Length);
		}

		/// <summary>
		/// Returns null for a null buffer, a window shorter than the 20-byte header, a window that
		/// runs past the buffer, a wrong type tag, or a document that is not yet initialized in the
		/// processor.
		/// </summary>
		internal static TGraph FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
		{
			if (Buffer == null || Count < 20 || Start < 0 || Count > Buffer.Length - Start || BitConverter.ToInt32(Buffer, Start) != 385875968 || !BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
			{
				return null;
			}
			int primaryLength = BitConverter.ToInt32(Buffer, Start + 4);
			int secondaryLength = BitConverter.ToInt32(Buffer, Start + 8);
			// Both section lengths must fit in the window. For example, with Count = 100 and
			// primaryLength = 60, secondaryLength may be at most 20, giving primaryEnd = Start +
			// 80 and secondaryEnd = Start + 100.
			if (primaryLength < 0 || secondaryLength < 0 || primaryLength > Count - 20 || secondaryLength > Count - 20 - primaryLength)
			{
				return null;
			}
			int primaryEnd = primaryLength + Start + 20;
			int secondaryEnd = secondaryLength + primaryEnd;
			// A header that declares two empty sections yields no graph.
			if (primaryLength + secondaryLength > 0)
			{
				TLocation location = null;
				TElementFlags elementFlags = null;
				string caption = null;
				string scaleX = null;
				string scaleY = null;
				string scaleFactorText = null;
				string name = null;
				float? angle = null;
				int? cellIndex = null;
				bool? isManuallyCreated = null;
				TGenericReconstructionHints reconstructionHints = null;
				TAnchor upperAnchor = null;
				TAnchor lowerAnchor = null;
				IDocumentElement previousSibling = null;
				IDocumentElement nextSibling = null;
				IDocumentElement parentElement = null;
				TElementWrapper previousWrapper = null;
				TElementWrapper nextWrapper = null;
				int offset = Start + 20;
				// Scanning stops at a zero tag or when fewer than 8 bytes remain. A non-zero
				// element whose length overruns the section makes the whole parse return null.
				// Unknown tags are skipped by their length, and a repeated tag overwrites the
				// earlier value.
				while (offset < primaryEnd)
				{
					if (primaryEnd - offset < 8)
					{
						break;
					}
					int length = 0;
					int tag = BitConverter.ToInt32(Buffer, offset);
					if (tag != 0 && !TGraph.IsElementInBounds(Buffer, offset, primaryEnd))
					{
						return null;
					}
					bool done = false;
					switch (tag)
					{
					case 0:
						done = true;
						break;
					case 83886080:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							elementFlags = TElementFlags.FromArray(Buffer, BinRes, offset + 8, length);
						}
						break;
					}
					case 100663296:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							location = TLocation.FromArray(Buffer, BinRes, offset + 8, length);
						}
						break;
					}
					case 184549376:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							reconstructionHints = TGenericReconstructionHints.FromArray(Buffer, BinRes, offset + 8, length);
						}
						break;
					}
					case 386007040:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							caption = System.Text.Encoding.Unicode.GetString(Buffer, offset + 8, length);
						}
						break;
					}
					case 386072576:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							scaleX = System.Text.Encoding.Unicode.GetString(Buffer, offset + 8, length);
						}
						break;
					}
					case 386138112:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							scaleY = System.Text.Encoding.Unicode.GetString(Buffer, offset + 8, length);
						}
						break;
					}
					case 386158592:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							scaleFactorText = System.Text.Encoding.Unicode.GetString(Buffer, offset + 8, length);
						}
						break;
					}
					case 386203648:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							name = System.Text.Encoding.Unicode.GetString(Buffer, offset + 8, length);
						}
						break;
					}
					// This tag holds the angle as a 32-bit integer, which is converted to float;
					// the next tag holds it as a float.
					case 386269184:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						// Numeric fields need at least 4 data bytes, otherwise they stay unset and
						// the graph is not built.
						if (length >= 4)
						{
							angle = new float?((float)BitConverter.ToInt32(Buffer, offset + 8));
						}
						break;
					}
					case 386269440:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length >= 4)
						{
							angle = new float?(BitConverter.ToSingle(Buffer, offset + 8));
						}
						break;
					}
					case 386334720:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length >= 4)
						{
							cellIndex = new int?(BitConverter.ToInt32(Buffer, offset + 8));
						}
						break;
					}
					case 386400256:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							isManuallyCreated = new bool?(BitConverter.ToBoolean(Buffer, offset + 8));
						}
						break;
					}
					case 400556286:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							previousWrapper = TElementWrapper.FromArray(Buffer, BinRes, offset + 8, length);
						}
						break;
					}
					case 400556287:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length != 0)
						{
							nextWrapper = TElementWrapper.FromArray(Buffer, BinRes, offset + 8, length);
						}
						break;
					}
					default:
						length = BitConverter.ToInt32(Buffer, offset + 4);
						break;
					}
					if (done)
					{
						break;
					}
					offset += length + 8;
				}
				int linkOffset = primaryEnd;
				// Each reference is a UTF-16 name. Under the mode's shared lock, an already
				// initialized target is bound at once; otherwise the processor is asked to enroll
				// a link from this graph's name to that target, keyed by the tag, so it can be
				// connected later.
				while (linkOffset < secondaryEnd)
				{
					if (secondaryEnd - linkOffset < 8)
					{
						break;
					}
					int linkLength = 0;
					int linkTag = BitConverter.ToInt32(Buffer, linkOffset);
					if (linkTag != 0 && !TGraph.IsElementInBounds(Buffer, linkOffset, secondaryEnd))
					{
						return null;
					}
					bool linksDone = false;
					switch (linkTag)
					{
					case 0:
						linksDone = true;
						break;
					case 399507456:
					{
						linkLength = BitConverter.ToInt32(Buffer, linkOffset + 4);
						if (linkLength != 0)
						{
							string sName = System.Text.Encoding.Unicode.GetString(Buffer, linkOffset + 8, linkLength);
							object commonLockObject = BinRes.Mode.CommonLockObject;
							lock (commonLockObject)
							{
								if (BinRes.ContainsInitializedEntry(sName, BinRes.Mode))
								{
									upperAnchor = (BinRes.GetReference(sName) as TAnchor);
								}
								else
								{
									BinRes.AddLinkToEnroll(sName, name, linkTag);
								}
							}
						}
						break;
					}
					case 399572992:
					{
						linkLength = BitConverter.ToInt32(Buffer, linkOffset + 4);
						if (linkLength != 0)
						{
							string sName2 = System.Text.Encoding.Unicode.GetString(Buffer, linkOffset + 8, linkLength);
							object commonLockObject = BinRes.Mode.CommonLockObject;
							lock (commonLockObject)
							{
								if (BinRes.ContainsInitializedEntry(sName2, BinRes.Mode))
								{
									lowerAnchor = (BinRes.GetReference(sName2) as TAnchor);
								}
								else
								{
									BinRes.AddLinkToEnroll(sName2, name, linkTag);
								}
							}
						}
						break;
					}
					case 400556032:
					{
						linkLength = BitConverter.ToInt32(Buffer, linkOffset + 4);
						if (linkLength != 0)
						{
							string previousName = System.Text.Encoding.Unicode.GetString(Buffer, linkOffset + 8, linkLength);
							// The name "TSentinel" stands for a fresh sentinel object instead of a
							// lookup.
							if (previousName == "TSentinel")
							{
								previousSibling = new TSentinel();
							}
							else
							{
								object commonLockObject = BinRes.Mode.CommonLockObject;
								lock (commonLockObject)
								{
									if (BinRes.ContainsInitializedEntry(previousName, BinRes.Mode))
									{
										previousSibling = (BinRes.GetReference(previousName) as IDocumentElement);
									}
									else
									{
										BinRes.AddLinkToEnroll(previousName, name, linkTag);
									}
								}
							}
						}
						break;
					}
					case 400621568:
					{
						linkLength = BitConverter.ToInt32(Buffer, linkOffset + 4);
						if (linkLength != 0)
						{
							string nextName = System.Text.Encoding.Unicode.GetString(Buffer, linkOffset + 8, linkLength);
							if (nextName == "TSentinel")
							{
								nextSibling = new TSentinel();
							}
							else
							{
								object commonLockObject = BinRes.Mode.CommonLockObject;
								lock (commonLockObject)
								{
									if (BinRes.ContainsInitializedEntry(nextName, BinRes.Mode))
									{
										nextSibling = (BinRes.GetReference(nextName) as IDocumentElement);
									}
									else
									{
										BinRes.AddLinkToEnroll(nextName, name, linkTag);
									}
								}
							}
						}
						break;
					}
					case 401604608:
					{
						linkLength = BitConverter.ToInt32(Buffer, linkOffset + 4);
						if (linkLength != 0)
						{
							string sName3 = System.Text.Encoding.Unicode.GetString(Buffer, linkOffset + 8, linkLength);
							object commonLockObject = BinRes.Mode.CommonLockObject;
							lock (commonLockObject)
							{
								if (BinRes.ContainsInitializedEntry(sName3, BinRes.Mode))
								{
									parentElement = (BinRes.GetReference(sName3) as IDocumentElement);
								}
								else
								{
									BinRes.AddLinkToEnroll(sName3, name, linkTag);
								}
							}
						}
						break;
					}
					default:
						linkLength = BitConverter.ToInt32(Buffer, linkOffset + 4);
						break;
					}
					if (linksDone)
					{
						break;
					}
					linkOffset += linkLength + 8;
				}
				// Location, flags, name, angle, cell index and the manual-creation flag are all
				// required. Caption, scales, hints, anchors and links may be absent and then stay
				// null.
				if (location != null && elementFlags != null && name != null && angle.HasValue && cellIndex.HasValue && isManuallyCreated.HasValue)
				{
					TDocument document;
					object commonLockObject = BinRes.Mode.CommonLockObject;
					lock (commonLockObject)
					{
						document = (BinRes.GetReference("TDocument") as TDocument);
					}
					// The constructor derives a provisional name and creation boundaries from the
					// decoded location. The stored name replaces that name below.
					TGraph graph = new TGraph(location, document);
					graph.ElementFlags = (elementFlags ?? new TElementFlags(null));
					graph.ElementFlags.Parent = graph;
					graph.Caption = caption;
					graph.ScaleX = scaleX;
					graph.ScaleY = scaleY;
					float scaleFactor;
					// Invariant-culture text such as "1.5" is tried first, then the current
					// culture. Missing or unparsable text falls back to 1.
					graph.GraphScaleFactor = ((float.TryParse(scaleFactorText, NumberStyles.Float, CultureInfo.InvariantCulture, out scaleFactor) || float.TryParse(scaleFactorText, NumberStyles.Float, CultureInfo.CurrentCulture, out scaleFactor)) ? scaleFactor : 1f);
					// TreeNode is still null on a freshly built graph, so this only stores the
					// name and touches neither the document nor any sibling.
					graph.Name = name;
					graph.Angle = Convert.ToSingle(angle);
					graph.IsManuallyCreated = Convert.ToBoolean(isManuallyCreated);
					// Missing hints leave the graph with null hints, replacing the ones the
					// constructor created.
					graph.ReconstructionHints = reconstructionHints;
					graph.UpperAnchor = upperAnchor;
					graph.LowerAnchor = lowerAnchor;
					graph.PreviousSibling = previousSibling;
					graph.NextSibling = nextSibling;
					graph.ParentElement = parentElement;
					// Wrappers decoded from the primary section are applied after the sibling
					// setters, so they take precedence over links resolved from the secondary
					// section, and they are bound to the document so they can resolve names.
					if (previousWrapper != null)
					{
						previousWrapper.Tree = document;
						graph.m_previousSibling = previousWrapper;
					}
					if (nextWrapper != null)
					{
						nextWrapper.Tree = document;
						graph.m_nextSibling = nextWrapper;
					}
					return graph;
				}
			}
			return null;
		}

		/// <summary>
		/// The declared length must be non-negative and must fit between the 8-byte element prefix
		/// and the section end. For example, at offset 40 with end 80, the length may be at most
		/// 32.
		/// </summary>
		private static bool IsElementInBounds(byte[] buffer, int offset, int end)
		{
			int length = BitConverter.ToInt32(buffer, offset + 4);
			return length >= 0 && length <= end - offset - 8;
		}

		/// <summary>
		/// For each neighbour that is not a sentinel, the neighbour is first peeked at without
		/// restoring it. Its back-link is rewritten to point at this graph only when that link is
		/// missing or names something other than Name, which avoids restoring neighbours that are
		/// already correct.
		/// </summary>
		private void ChangeNameInMultirun(string Name)
		{
			if (this.m_previousSibling != null && !this.m_previousSibling.IsTSentinel())
			{
				IMultirunElement previous = this.m_previousSibling.GetElementWithoutRestoring() as IMultirunElement;
				if (previous != null && (previous.NextSiblingEW == null || previous.NextSiblingEW.ElementName != Name))
				{
					(this.m_previousSibling.GetElement() as IMultirunElement).NextSibling = this;
				}
			}
			if (this.m_nextSibling != null && !this.m_nextSibling.IsTSentinel())
			{
				IMultirunElement next = this.m_nextSibling.GetElementWithoutRestoring() as IMultirunElement;
				if (next != null && (next.PrevSiblingEW == null || next.PrevSiblingEW.ElementName != Name))
				{
					(this.NextSibling as IMultirunElement).PreviousSibling = this;
				}
			}
		}

		public void Dispose()
		{
			// After cleanup, Parent is null, so the image getters skip rendering and return null.
			if (!this.m_IsDisposing)
			{
				this.m_IsDisposing = true;
				this.m_parentElement = null;
				this.m_location = null;
				this.m_parent = null;
				this.m_elementFlags = null;
				if (this.m_graphImage != null)
				{
					this.m_graphImage.Dispose();
					this.m_graphImage = null;
				}
				this.m_upperAnchor = null;
				this.m_lowerAnchor = null;
				this.m_previousSibling = null;
				this.m_nextSibling = null;
				this.m_TreeNode = null;
				this.m_ReconstructionHints = null;
			}
		}
	}
}
