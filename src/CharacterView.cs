/*
 * Renders a Minecraft skin as a 3D figure that the user spins by dragging, with one quad per
 * texel. LoadSkin decodes the PNG into a BGRA byte array. Build lays out the body parts through
 * Part, Box and Face, which group the quads into one mesh per shaded color. The frozen results go
 * into a small static cache shared by all views, and SkinBitmap and FaceBitmap build images lazily
 * from the same array.
 */
namespace Oven.Launcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Application = System.Windows.Application;
using Point = System.Windows.Point;

public sealed class CharacterView : Viewport3D
{
  /// <summary>
  /// Keyed by the SHA-256 of the pixels plus "-slim" or "-classic"; CacheOrder drops the oldest key
  /// once more than four are stored.
  /// </summary>
  private static readonly Dictionary<string, GeometryModel3D[]> GeometryCache = [];
  private static readonly Queue<string> CacheOrder = new();
  private byte[] pixels;
  private int textureHeight = 64;
  private readonly Model3DGroup model = new();
  private readonly AxisAngleRotation3D rotation = new(new Vector3D(0, 1, 0), -30);
  private readonly Dictionary<Color, MeshGeometry3D> meshes = [];
  private Point last;
  private BitmapSource skinCache;
  private BitmapSource faceCache;
  public bool Slim { get; private set; }
  public bool Legacy => this.textureHeight == 32;

  public CharacterView()
  {
    this.ClipToBounds = true;
    Cursor = Cursors.SizeWE;
    Camera = new OrthographicCamera(new Point3D(0, 18, 80), new Vector3D(0, -2, -80), new Vector3D(0, 1, 0), 30);
    this.model.Transform = new RotateTransform3D(this.rotation, new Point3D(0, 16, 0));
    // Only ambient light exists, so Box bakes directional shading into the face colors.
    this.Children.Add(new ModelVisual3D { Content = new AmbientLight(Colors.White) });
    this.Children.Add(new ModelVisual3D { Content = this.model });
    var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Oven Launcher;component/Assets/steve.png"));
    using (resource.Stream) this.LoadSkin(resource.Stream);
    MouseLeftButtonDown += (s, e) => { this.last = e.GetPosition(this); CaptureMouse(); };
    // The angle changes by 0.65 degrees per pixel of horizontal drag, so moving 100 pixels right
    // adds 65 degrees.
    MouseMove += (s, e) => { if (IsMouseCaptured) { var current = e.GetPosition(this); this.rotation.Angle += (current.X - this.last.X) * .65; this.last = current; } };
    MouseLeftButtonUp += (s, e) => ReleaseMouseCapture();
    // Scales the view with the aspect ratio: 300×400 gives 38×0.75 = 28.5, while 200×400 gives 19
    // and is clamped to 25.
    SizeChanged += (s, e) => ((OrthographicCamera)this.Camera).Width = Math.Max(25, 38 * this.ActualWidth / Math.Max(1, this.ActualHeight));
  }

  /// <summary>
  /// 64×32 skins have no slim layout, so slim is forced off for them; Build runs only when the
  /// value actually changes.
  /// </summary>
  public void SetSlim(bool value) { value &= !this.Legacy; if (this.Slim != value) { this.Slim = value; this.Build(); } }

  public void LoadSkin(Stream stream)
  {
    var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
    if (frame.PixelWidth != 64 || (frame.PixelHeight != 64 && frame.PixelHeight != 32))
      throw new InvalidDataException("Нужен Minecraft PNG-скин размером 64×64 или 64×32 пикселя.");
    var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0); var result = new byte[64 * frame.PixelHeight * 4];
    converted.CopyPixels(result, 64 * 4, 0);
    // Clearing both cached bitmaps makes SkinBitmap and FaceBitmap rebuild from the new skin.
    this.skinCache = null; this.faceCache = null; this.pixels = result; this.textureHeight = frame.PixelHeight;
    if (this.Legacy) this.Slim = false;
    this.Build();
  }

  private void Build()
  {
    this.meshes.Clear();
    var key = DeviceIdentity.Hash(this.pixels) + (this.Slim ? "-slim" : "-classic");
    if (GeometryCache.TryGetValue(key, out var cached)) { this.model.Children.Clear(); foreach (var part in cached) this.model.Children.Add(part); return; }
    // Slim arms are 3 texels wide, and the right arm's x shifts with the width so it stays flush
    // with the body.
    var arm = this.Slim ? 3 : 4;
    // Arguments are the box corner x, y, z; the size w, h, d; the base texture origin u, v; the
    // overlay origin ou, ov; and how far the overlay grows. The head overlay grows by 0.5, the
    // body and limbs by 0.25.
    this.Part(-4, 24, -4, 8, 8, 8, 0, 0, 32, 0, .5);
    this.Part(-4, 12, -2, 8, 12, 4, 16, 16, 16, 32, .25);
    this.Part(-4 - arm, 12, -2, arm, 12, 4, 40, 16, 40, 32, .25);
    // 64×32 skins have no left-limb textures, so the left arm and leg reuse the right ones,
    // mirrored.
    this.Part(4, 12, -2, arm, 12, 4, this.Legacy ? 40 : 32, this.Legacy ? 16 : 48, 48, 48, .25, this.Legacy);
    this.Part(-4, 0, -2, 4, 12, 4, 0, 16, 0, 32, .25);
    this.Part(0, 0, -2, 4, 12, 4, this.Legacy ? 0 : 16, this.Legacy ? 16 : 48, 0, 48, .25, this.Legacy);
    var parts = new List<GeometryModel3D>();
    foreach (var group in this.meshes) { group.Value.Freeze(); var material = new DiffuseMaterial(new SolidColorBrush(group.Key)); material.Freeze(); var geometry = new GeometryModel3D(group.Value, material); geometry.Freeze(); parts.Add(geometry); }
    this.model.Children.Clear(); foreach (var part in parts) this.model.Children.Add(part);
    this.meshes.Clear(); GeometryCache[key] = [.. parts]; CacheOrder.Enqueue(key); while (CacheOrder.Count > 4) GeometryCache.Remove(CacheOrder.Dequeue());
  }

  private void Part(double x, double y, double z, int w, int h, int d, int u, int v, int ou, int ov, double inflate, bool mirror = false)
  {
    this.Box(x, y, z, w, h, d, u, v, 0, false, mirror);
    // Legacy skins have only a head overlay, and an ov of 32 or 48 would point past their 32-row
    // array, so the other overlays are skipped. The legacy hat is also skipped when every texel in
    // columns 32–63 of rows 0–15 is opaque; a single texel with alpha below 128 turns it back on.
    if (!this.Legacy || v == 0) { var intentionallyEmpty = this.Legacy && v == 0; if (intentionallyEmpty) for (int yy = 0; yy < 16; yy++) for (int xx = 32; xx < 64; xx++) if (this.pixels[(yy * 64 + xx) * 4 + 3] < 128) intentionallyEmpty = false; if (!intentionallyEmpty) this.Box(x, y, z, w, h, d, ou, ov, inflate, true, mirror); }
  }

  private void Box(double x, double y, double z, int w, int h, int d, int u, int v, double grow, bool overlay, bool mirror)
  {
    // grow pushes each side outward, so a head overlay with 0.5 spans 9×9×9 around the 8-cube
    // head.
    var x1 = x - grow; var x2 = x + w + grow; var y1 = y - grow; var y2 = y + h + grow; var z1 = z - grow; var z2 = z + d + grow;
    var width = w + 2 * grow; var height = h + 2 * grow; var depth = d + 2 * grow;
    // The texture follows the standard cross layout: front at (u+d, v+d), back at (u+2d+w, v+d),
    // the x1 and x2 sides at u and u+d+w, and top and bottom at (u+d, v) and (u+d+w, v). The shade
    // factors stand in for directional light.
    this.Face(new(x1, y2, z2), new(width, 0, 0), new(0, -height, 0), u + d, v + d, w, h, 1, overlay, mirror, x + w * .5);
    this.Face(new(x2, y2, z1), new(-width, 0, 0), new(0, -height, 0), u + 2 * d + w, v + d, w, h, .82, overlay, mirror, x + w * .5);
    this.Face(new(x1, y2, z1), new(0, 0, depth), new(0, -height, 0), u, v + d, d, h, .78, overlay, mirror, x + w * .5);
    this.Face(new(x2, y2, z2), new(0, 0, -depth), new(0, -height, 0), u + d + w, v + d, d, h, .87, overlay, mirror, x + w * .5);
    this.Face(new(x1, y2, z1), new(width, 0, 0), new(0, 0, depth), u + d, v, w, d, 1.05, overlay, mirror, x + w * .5);
    this.Face(new(x1, y1, z2), new(width, 0, 0), new(0, 0, -depth), u + d + w, v, w, d, .65, overlay, mirror, x + w * .5, true);
  }

  private void Face(Point3D origin, Vector3D right, Vector3D down, int u, int v, int w, int h, double shade, bool overlay, bool mirror, double center, bool flipV = false)
  {
    for (int yy = 0; yy < h; yy++) for (int xx = 0; xx < w; xx++)
      {
        // i is the byte offset of the texel in the BGRA array; with flipV, yy 0 reads row v+h-1.
        // Overlay texels with alpha under 128 are dropped, not blended.
        var i = ((v + (flipV ? h - 1 - yy : yy)) * 64 + u + xx) * 4; if (overlay && this.pixels[i + 3] < 128) continue;
        var color = Color.FromRgb((byte)Math.Min(255, this.pixels[i + 2] * shade), (byte)Math.Min(255, this.pixels[i + 1] * shade), (byte)Math.Min(255, this.pixels[i] * shade));
        if (!this.meshes.TryGetValue(color, out var mesh)) this.meshes.Add(color, mesh = new()); var start = mesh.Positions.Count;
        // For xx = 2 of w = 8, a sits a quarter of the way along right, and b, c and d step one
        // texel right, down-right and down.
        var a = origin + right * (xx / (double)w) + down * (yy / (double)h); var b = a + right / w; var c = b + down / h; var d = a + down / h;
        // Reflects x about the box's midline, so the mirrored limb keeps the same x range.
        if (mirror) { a.X = 2 * center - a.X; b.X = 2 * center - b.X; c.X = 2 * center - c.X; d.X = 2 * center - d.X; }
        mesh.Positions.Add(a); mesh.Positions.Add(b); mesh.Positions.Add(c); mesh.Positions.Add(d);
        // Reflection reverses the winding, so the index order is swapped to keep the triangles
        // facing outward.
        foreach (var index in (mirror ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 })) mesh.TriangleIndices.Add(start + index);
      }
  }

  public BitmapSource SkinBitmap { get { if (this.skinCache != null) return this.skinCache; this.skinCache = BitmapSource.Create(64, this.textureHeight, 96, 96, PixelFormats.Bgra32, null, this.pixels, 64 * 4); this.skinCache.Freeze(); return this.skinCache; } }

  public BitmapSource FaceBitmap
  {
    get
    {
      if (this.faceCache != null) return this.faceCache;
      var face = new byte[8 * 8 * 4];
      // This is the same hat rule Part uses: a legacy skin needs at least one transparent hat
      // texel for the overlay to be used.
      var useOverlay = !this.Legacy;
      if (this.Legacy) for (int y = 0; y < 16; y++) for (int x = 32; x < 64; x++) if (this.pixels[(y * 64 + x) * 4 + 3] < 128) useOverlay = true;
      for (int destinationY = 0; destinationY < 8; destinationY++) for (int destinationX = 0; destinationX < 8; destinationX++)
        {
          int destination = (destinationY * 8 + destinationX) * 4;
          // The face is the 8×8 block at (8, 8), and its hat block starts at (40, 8).
          int baseIndex = ((destinationY + 8) * 64 + destinationX + 8) * 4;
          int overlayIndex = ((destinationY + 8) * 64 + destinationX + 40) * 4;
          if (useOverlay && this.pixels[overlayIndex + 3] >= 128) baseIndex = overlayIndex;
          // Alpha is forced to 255, so the icon is solid whether an opaque hat texel or the face
          // texel was chosen.
          Array.Copy(this.pixels, baseIndex, face, destination, 3); face[destination + 3] = 255;
        }
      var bitmap = BitmapSource.Create(8, 8, 96, 96, PixelFormats.Bgra32, null, face, 8 * 4); bitmap.Freeze(); this.faceCache = bitmap; return bitmap;
    }
  }
}
