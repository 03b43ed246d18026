/*
 * Mark holds one annotation's tool, style and points, and measures, hit-tests, resizes and paints
 * itself; Session writes a set of marks as a property-list-shaped XML document and reads it back.
 * Every dictionary is a flat run of key elements, each followed by its value element, which Get
 * looks up by key text. Save writes to a temporary file and swaps it in, and Load throws on any
 * entry outside the accepted ranges. Load needs the screen count to check each mark's display
 * index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;

namespace ScreenInk
{
	internal sealed class Mark
	{
		/// <summary>
		/// Load accepts width only in 1..24 and opacity, a percentage used only for marker alpha,
		/// only in 1..100.
		/// </summary>
		public int width = 5, opacity = 36, display;
		public Color color = Color.Red;
		public List<PointF> pts = new List<PointF>();
		public Tool tool;
		public string text = "";
		public List<float> force;
		public Image image;
		/// <summary>
		/// A and B need at least one point, which Load enforces.
		/// </summary>
		public PointF A { get { return pts[0]; } }
		public PointF B { get { return pts[pts.Count - 1]; } }
		/// <summary>
		/// A marker strokes four times wider, so width 5 gives a weight of 20.
		/// </summary>
		public float Weight { get { return tool == Tool.marker ? 4 * width : width; } }
		public Mark Copy()
		{
			// MemberwiseClone is shallow, so the point and pressure lists are duplicated to keep
			// Offset on the copy off the original; the image stays shared.
			Mark m = (Mark)MemberwiseClone();
			m.pts = new List<PointF>(pts);
			if (force != null) m.force = new List<float>(force);
			return m;
		}
		public void Offset(float dx, float dy)
		{
			for (int i = 0; i < pts.Count; i++)
				pts[i] = new PointF(pts[i].X + dx, pts[i].Y + dy);
		}
		public RectangleF Box
		{
			get
			{
				// Text is sized from the rendered string at its first point; any further points
				// are ignored.
				if (tool == Tool.text)
					using (Font f = Font())
					{
						Size s = TextRenderer.MeasureText(text, f);
						return new RectangleF(A.X, A.Y, s.Width, s.Height);
					}
				float x = pts.Min(p => p.X), y = pts.Min(p => p.Y);
				// Sizes are kept at least 1 so a dot or a straight line still has a nonzero box.
				return new RectangleF(x, y, Math.Max(1, pts.Max(p => p.X) - x), Math.Max(1, pts.Max(p => p.Y) - y));
			}
		}
		private Font Font() { return new Font("Segoe UI", 14 + 2 * width, FontStyle.Bold, GraphicsUnit.Pixel); }
		public PointF[] Handles()
		{
			// Box corners come clockwise from top-left, so index 0 is top-left and 2 is
			// bottom-right; arrows expose only their endpoints.
			if (tool == Tool.arrow) return new PointF[] { A, B };
			if (tool != Tool.rectangle && tool != Tool.oval && tool != Tool.image) return new PointF[0];
			RectangleF r = Box;
			return new PointF[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
				new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
		}
		public void Resize(int h, PointF p)
		{
			if (tool == Tool.arrow)
			{
				pts[h == 0 ? 0 : pts.Count - 1] = p;
				return;
			}
			// The corner opposite the dragged one stays fixed. With box (10,10,100,50), dragging
			// handle 2 to (150,80) keeps (10,10) and gives w 140, g 70; dragging past the fixed
			// corner clamps to 4 instead of flipping.
			PointF o = Handles()[(h + 2) % 4];
			RectangleF r = Box;
			int dx = h == 0 || h == 3 ? -1 : 1, dy = h < 2 ? -1 : 1;
			float w = Math.Max(4, dx * (p.X - o.X)), g = Math.Max(4, dy * (p.Y - o.Y));
			if (tool == Tool.image)
			{
				// An image has a fixed aspect; the dragged corner projects onto
				// its one-dimensional range of admissible sizes.
				float t = (w * r.Width + g * r.Height) / (r.Width * r.Width + r.Height * r.Height);
				w = r.Width * t;
				g = r.Height * t;
			}
			// The resized shape is reduced to two diagonal points, which is all Box reads.
			pts = new List<PointF> { o, new PointF(o.X + dx * w, o.Y + dy * g) };
		}
		private GraphicsPath Shape()
		{
			GraphicsPath p = new GraphicsPath();
			if (tool == Tool.rectangle) p.AddRectangle(Box);
			else if (tool == Tool.oval) p.AddEllipse(Box);
			else if (tool == Tool.arrow)
			{
				p.AddLine(A, B);
				// Barbs are 12+3*width long but at most half the shaft, angled 0.52 rad back from
				// B; width 5 gives 27 unless the arrow is under 54 long.
				double a = Math.Atan2(B.Y - A.Y, B.X - A.X), l = Math.Min(12 + width * 3, Dist(A, B) * .5);
				foreach (double h in new double[] { a - .52, a + .52 })
				{
					// A new figure keeps each barb from being joined to the previous line's end.
					p.StartFigure();
					p.AddLine(B, new PointF(B.X - (float)(l * Math.Cos(h)), B.Y - (float)(l * Math.Sin(h))));
				}
			}
			else if (pts.Count > 1) p.AddLines(pts.ToArray());
			else p.AddLine(A, new PointF(A.X + .1f, A.Y));
			return p;
		}
		public static double Dist(PointF a, PointF b)
		{
			return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
		}
		public bool Hit(PointF p)
		{
			if (tool == Tool.image || tool == Tool.text) return Box.Contains(p);
			// Anywhere near the first point counts, which catches dots whatever their shape.
			if (Dist(p, A) <= Weight / 2 + 5) return true;
			using (GraphicsPath path = Shape())
			using (Pen pen = new Pen(color, Weight + 12))
				return path.IsOutlineVisible(p, pen);
		}
		public void Paint(Graphics g, bool selected = false)
		{
			// The percentage maps to alpha 0..255; opacity 36 gives round(91.8) = 92.
			Color c = tool == Tool.marker
				? Color.FromArgb((int)Math.Round(opacity * 2.55), color) : color;
			using (SolidBrush b = new SolidBrush(c))
			{
				if (tool == Tool.text)
					using (Font f = Font()) g.DrawString(text, f, b, A);
				else if (tool == Tool.image)
					g.DrawImage(image, Box);
				else if (tool == Tool.marker && force != null && force.Count == pts.Count)
					using (GraphicsPath p = new GraphicsPath(FillMode.Winding))
					{
						// Pressure strokes are a winding-filled union of one circle per point plus
						// a quad joining each pair, so overlaps stay filled rather than
						// cancelling; without matching pressure counts the plain pen path is used.
						float prev = 0;
						for (int k = 0; k < pts.Count; k++)
						{
							// Radius runs from a quarter to all of half the weight; weight 20 at
							// force 0.5 gives 6.25.
							float r = Weight * (0.25f + 0.75f * force[k]) / 2, d;
							PointF q = pts[k];
							p.AddEllipse(q.X - r, q.Y - r, 2 * r, 2 * r);
							if (k > 0)
							{
								PointF h = pts[k - 1];
								// Coincident points are skipped so the normal never divides by
								// zero.
								if ((d = (float)Dist(q, h)) > 0)
								{
									// (u,v) is the unit normal of the segment, spanning the
									// previous circle's diameter to the current one.
									float u = -(q.Y - h.Y) / d, v = (q.X - h.X) / d;
									p.AddPolygon(new PointF[] {
										new PointF(h.X - u * prev, h.Y - v * prev),
										new PointF(q.X - u * r, q.Y - v * r),
										new PointF(q.X + u * r, q.Y + v * r),
										new PointF(h.X + u * prev, h.Y + v * prev) });
								}
							}
							prev = r;
						}
						g.FillPath(b, p);
					}
				else if (pts.Count == 1 || (pts.Count == 2 && A == B))
					g.FillEllipse(b, A.X - Weight / 2, A.Y - Weight / 2, Weight, Weight);
				else
					using (Pen p = new Pen(c, Weight) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
					using (GraphicsPath path = Shape()) g.DrawPath(p, path);
			}
			if (!selected) return;
			Rectangle r2 = Rectangle.Round(Box);
			// A black 3-pixel frame under a 1-pixel aquamarine one stays visible on light and dark
			// backgrounds.
			r2.Inflate(5, 5);
			using (Pen p = new Pen(Color.Black, 3)) g.DrawRectangle(p, r2);
			g.DrawRectangle(Pens.Aquamarine, r2);
			foreach (PointF h in Handles())
			{
				g.FillEllipse(Brushes.Aquamarine, h.X - 5, h.Y - 5, 10, 10);
				g.DrawEllipse(Pens.Black, h.X - 5, h.Y - 5, 10, 10);
			}
		}
	}


	/// <summary>Persistence of ink: a property list encoded explicitly in XML.</summary>
	internal static class Session
	{
		private static XElement Num(float f)
		{
			// Round-trip format with the invariant culture, so Float parses back exactly the same
			// value.
			return new XElement("real", f.ToString("R", CultureInfo.InvariantCulture));
		}
		private static void Add(XElement d, string k, XElement value)
		{
			d.Add(new XElement("key", k), value);
		}
		private static XElement Get(XElement d, string k)
		{
			// Returns null when the key is absent, so Load's dereference of a required key throws.
			XElement key = d.Elements("key").FirstOrDefault(e => e.Value == k);
			return key == null ? null : key.ElementsAfterSelf().FirstOrDefault();
		}
		private static float Float(XElement v)
		{
			float f = float.Parse(v.Value, CultureInfo.InvariantCulture);
			// NaN fails every comparison, so it is tested apart; infinities exceed the bound and
			// are rejected too.
			if (float.IsNaN(f) || Math.Abs(f) > 1e6f) throw new InvalidDataException();
			return f;
		}
		public static void Save(string path, IEnumerable<Mark> marks)
		{
			XElement array = new XElement("array");
			XElement root = new XElement("dict");
			Add(root, "version", new XElement("integer", 1));
			Add(root, "entries", array);
			foreach (Mark m in marks)
			{
				XElement entry = new XElement("dict");
				array.Add(entry);
				Add(entry, "tool", new XElement("string", m.tool));
				Add(entry, "display", new XElement("integer", m.display));
				// Colour is stored as 0..1 fractions; alpha is not saved.
				Add(entry, "rgb", new XElement("array", Num(m.color.R / 255f), Num(m.color.G / 255f),
					Num(m.color.B / 255f)));
				Add(entry, "width", Num(m.width));
				Add(entry, "text", new XElement("string", m.text));
				Add(entry, "points", new XElement("array", from p in m.pts
				                                            select new XElement("array", Num(p.X), Num(p.Y))));
				// Only markers store intensity; Load falls back to 36 otherwise.
				if (m.tool == Tool.marker) Add(entry, "intensity", new XElement("integer", m.opacity));
				if (m.force != null)
					Add(entry, "forces", new XElement("array", from f in m.force select Num(f)));
				if (m.image != null)
					using (MemoryStream s = new MemoryStream())
					{
						m.image.Save(s, ImageFormat.Png);
						Add(entry, "image", new XElement("data", Convert.ToBase64String(s.ToArray())));
					}
			}
			XDocument doc = new XDocument(
				new XElement("plist", new XAttribute("version", "1.0"), root));
			// Write to a private name and move it in one step, so no failure
			// leaves the readable copy missing.
			string tmp = path + "." + Guid.NewGuid().ToString("N");
			try
			{
				doc.Save(tmp);
				// File.Replace needs an existing target, so the first save moves instead; the
				// finally removes any leftover temporary file.
				if (File.Exists(path)) File.Replace(tmp, path, null);
				else File.Move(tmp, path);
			}
			finally { if (File.Exists(tmp)) File.Delete(tmp); }
		}


		/// <summary>Parses a saved document; a file that does not describe
		/// exactly the format this build writes is rejected whole.</summary>
		public static List<Mark> Load(string path, int screens)
		{
			List<Mark> marks = new List<Mark>();
			// DTDs are ignored and no resolver fetches outside references; input is capped at 2^27
			// characters.
			using (XmlReader r = XmlReader.Create(path, new XmlReaderSettings
			{ DtdProcessing = DtdProcessing.Ignore, XmlResolver = null,
			  MaxCharactersInDocument = 1L << 27 }))
			{
				XElement root = XDocument.Load(r).Root.Element("dict");
				if (Get(root, "version").Value != "1") throw new InvalidDataException();
				foreach (XElement e in Get(root, "entries").Elements("dict"))
				{
					Mark m = new Mark();
					// Enum.Parse also accepts numbers, hence the IsDefined check; eraser and move
					// are refused as stored tools.
					m.tool = (Tool)Enum.Parse(typeof(Tool), Get(e, "tool").Value);
					if (!Enum.IsDefined(typeof(Tool), m.tool) || m.tool == Tool.eraser || m.tool == Tool.move)
						throw new InvalidDataException();
					long d = long.Parse(Get(e, "display").Value);
					// An index beyond the current screens falls back to screen 0 rather than
					// failing.
					m.display = d < 0 || d >= screens ? 0 : (int)d;
					m.width = (int)Math.Round(Float(Get(e, "width")));
					m.opacity = (int?)Get(e, "intensity") ?? 36;
					if (m.width < 1 || m.width > 24 || m.opacity < 1 || m.opacity > 100)
						throw new InvalidDataException();
					m.text = Get(e, "text").Value;
					// Fewer than three components fail indexing, and any fraction rounding outside
					// 0..255 makes FromArgb throw.
					int[] c = Get(e, "rgb").Elements().Select(x => (int)Math.Round(Float(x) * 255)).ToArray();
					m.color = Color.FromArgb(c[0], c[1], c[2]);
					foreach (XElement p in Get(e, "points").Elements("array"))
						m.pts.Add(new PointF(Float(p.Elements().First()), Float(p.Elements().Last())));
					if (m.pts.Count == 0) throw new InvalidDataException();
					m.force = Get(e, "forces")?.Elements().Select(Float).ToList();
					// Pressure must pair with the stroke point for point.
					if (m.force != null && (m.force.Count != m.pts.Count
						|| m.force.Any(f => f < 0 || f > 1)))
						throw new InvalidDataException();
					if (m.tool == Tool.image)
						using (MemoryStream s = new MemoryStream(Convert.FromBase64String(Get(e, "image").Value)))
						using (Image i = Image.FromStream(s)) m.image = new Bitmap(i);
					marks.Add(m);
				}
			}
			return marks;
		}
	}
}
