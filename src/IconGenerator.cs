/*
 * Produces the application icon in two ways. CreateVelraRoIcon reads Assets/VelraRo.png from the
 * application folder and redraws it at seven square sizes. It then writes those images as
 * PNG-encoded entries of a Windows ICO file, first to a ".tmp" sibling that is then moved or
 * swapped onto the target. LoadVelraRoIcon prefers a VelraRo.ico in the base directory, falls back
 * to the embedded PNG resource turned into an icon through a GDI handle, and finally to the stock
 * application icon.
 */
using System.Runtime.InteropServices;

namespace VelraRo;

/// <summary>
/// Loads the VelraRo icon embedded from the bundled VelraRo.png.
/// </summary>
public static class IconGenerator
{
    /// <summary>
    /// The directory entries and the image data are both written in this order, so indexes into
    /// entries match indexes here.
    /// </summary>
    private static readonly int[] IconSizes = [16, 24, 32, 48, 64, 128, 256];

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Converts the bundled PNG into a multi-resolution Windows ICO file.
    /// Uses an atomic temporary-file rename.
    /// </summary>
    public static void CreateVelraRoIcon(string outputIcoPath)
    {
        if (string.IsNullOrWhiteSpace(outputIcoPath))
        {
            throw new ArgumentException("An output path is required.", nameof(outputIcoPath));
        }

        string destination = Path.GetFullPath(outputIcoPath);
        string? directory = Path.GetDirectoryName(destination);
        if (string.IsNullOrEmpty(directory))
        {
            throw new InvalidOperationException("Could not determine the icon output directory.");
        }

        string sourcePng = Path.Combine(AppContext.BaseDirectory, "Assets", "VelraRo.png");
        if (!File.Exists(sourcePng))
        {
            sourcePng = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "VelraRo.png");
        }
        if (!File.Exists(sourcePng))
        {
            throw new FileNotFoundException("VelraRo source icon image was not found.", sourcePng);
        }

        Directory.CreateDirectory(directory);

        using Bitmap source = new(sourcePng);
        var entries = new List<byte[]>(IconSizes.Length);

        foreach (int size in IconSizes)
        {
            using Bitmap dest = new(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dest))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.Clear(Color.Transparent);
                // The source is stretched to fill each square, so a non-square PNG would be
                // distorted.
                g.DrawImage(source, new Rectangle(0, 0, size, size));
            }

            using MemoryStream ms = new();
            dest.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            entries.Add(ms.ToArray());
        }

        string tempPath = destination + ".tmp";
        try
        {
            using (FileStream fs = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new(fs))
            {
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)IconSizes.Length);

                // Image data begins after the 6-byte header and one 16-byte entry per size, here 6
                // + 16 × 7 = 118. Each entry's offset is the running total of the lengths before
                // it, for example 118, then 118 plus the 16-pixel image's length.
                int offset = 6 + (16 * IconSizes.Length);
                for (int i = 0; i < IconSizes.Length; i++)
                {
                    int size = IconSizes[i];
                    // The ICO format stores width and height in one byte each, and 0 stands for
                    // 256.
                    byte iconSize = size == 256 ? (byte)0 : (byte)size;
                    writer.Write(iconSize);
                    writer.Write(iconSize);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)32);
                    // checked makes an oversized length or offset throw OverflowException instead
                    // of wrapping into a bad header.
                    writer.Write(checked((uint)entries[i].Length));
                    writer.Write(checked((uint)offset));
                    offset = checked(offset + entries[i].Length);
                }

                foreach (byte[] png in entries)
                {
                    writer.Write(png);
                }

                writer.Flush();
                // Flushing to disk before the rename means the target is never replaced by a
                // partly written file.
                fs.Flush(true);
            }

            // File.Replace needs an existing destination, so a first write uses Move instead.
            if (File.Exists(destination)) File.Replace(tempPath, destination, null);
            else File.Move(tempPath, destination);
        }
        catch
        {
            // Removes the partial temp file on any failure and rethrows the original exception.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
            throw;
        }
    }

    public static Icon LoadVelraRoIcon()
    {
        string iconPath = Path.Combine(AppContext.BaseDirectory, "VelraRo.ico");
        if (File.Exists(iconPath))
        {
            return new Icon(iconPath);
        }

        using var ms = typeof(IconGenerator).Assembly.GetManifestResourceStream("VelraRo.Assets.VelraRo.png");
        if (ms != null)
        {
            using var bmp = new Bitmap(ms);
            IntPtr hIcon = bmp.GetHicon();
            try
            {
                // Clone gives an Icon that does not depend on hIcon, so the handle can be
                // destroyed in the finally block.
                return Icon.FromHandle(hIcon).Clone() as Icon
                       ?? throw new InvalidOperationException("Could not create the VelraRo form icon.");
            }
            finally
            {
                _ = DestroyIcon(hIcon);
            }
        }

        return SystemIcons.Application;
    }
}
