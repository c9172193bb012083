// Stand-in for QrCode.Net (assembly Gma.QrCodeNet.Encoding), which NuGet does not serve here.
// Only what the desktop app (001, Manage/QrCode/QrCodeGenerator.cs) calls: QrEncoder(level).Encode(text).Matrix,
// and GraphicsRenderer(FixedModuleSize(moduleSize, QuietZoneModules.Zero), dark, light).WriteToStream(matrix,
// format, stream). The encoding itself is handed on to the served NuGet package QRCoder.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel
    {
        Q,
        H
    }

    /// <summary>The modules of an encoded QR code, without a quiet zone; true is a dark module.</summary>
    public class BitMatrix
    {
        private readonly bool[,] _modules;

        internal BitMatrix(bool[,] modules)
        {
            _modules = modules;
        }

        internal int Width
        {
            get { return _modules.GetLength(0); }
        }

        internal bool this[int x, int y]
        {
            get { return _modules[x, y]; }
        }
    }

    public class QrCode
    {
        internal QrCode(BitMatrix matrix)
        {
            Matrix = matrix;
        }

        public BitMatrix Matrix { get; private set; }
    }

    public class QrEncoder
    {
        // QRCoder's matrix carries a quiet zone of four modules on each side.
        private const int QrCoderQuietZone = 4;

        private readonly ErrorCorrectionLevel _level;

        public QrEncoder(ErrorCorrectionLevel errorCorrectionLevel)
        {
            _level = errorCorrectionLevel;
        }

        public QrCode Encode(string content)
        {
            var level = _level == ErrorCorrectionLevel.H ? QRCodeGenerator.ECCLevel.H : QRCodeGenerator.ECCLevel.Q;
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(content, level))
            {
                var rows = data.ModuleMatrix;
                var size = rows.Count - 2 * QrCoderQuietZone;
                var modules = new bool[size, size];
                for (var y = 0; y < size; y++)
                {
                    for (var x = 0; x < size; x++)
                    {
                        modules[x, y] = rows[y + QrCoderQuietZone][x + QrCoderQuietZone];
                    }
                }
                return new QrCode(new BitMatrix(modules));
            }
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    /// <summary>Width of the light border around the code, in modules.</summary>
    public enum QuietZoneModules
    {
        Zero = 0
    }

    public class FixedModuleSize
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZoneModules)
        {
            ModuleSize = moduleSize;
            QuietZone = (int)quietZoneModules;
        }

        internal int ModuleSize { get; private set; }

        internal int QuietZone { get; private set; }
    }

    public class GraphicsRenderer
    {
        private readonly FixedModuleSize _size;
        private readonly Brush _darkBrush;
        private readonly Brush _lightBrush;

        public GraphicsRenderer(FixedModuleSize fixedModuleSize, Brush darkBrush, Brush lightBrush)
        {
            _size = fixedModuleSize;
            _darkBrush = darkBrush;
            _lightBrush = lightBrush;
        }

        /// <summary>Draws each module as a square of ModuleSize pixels and writes the image in the given format.</summary>
        public void WriteToStream(BitMatrix matrix, ImageFormat imageFormat, Stream stream)
        {
            var modules = matrix.Width + 2 * _size.QuietZone;
            var pixels = modules * _size.ModuleSize;
            using (var bitmap = new Bitmap(pixels, pixels))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.FillRectangle(_lightBrush, 0, 0, pixels, pixels);
                    for (var y = 0; y < matrix.Width; y++)
                    {
                        for (var x = 0; x < matrix.Width; x++)
                        {
                            if (matrix[x, y])
                            {
                                graphics.FillRectangle(_darkBrush,
                                    (x + _size.QuietZone) * _size.ModuleSize,
                                    (y + _size.QuietZone) * _size.ModuleSize,
                                    _size.ModuleSize, _size.ModuleSize);
                            }
                        }
                    }
                }
                bitmap.Save(stream, imageFormat);
            }
        }
    }
}
