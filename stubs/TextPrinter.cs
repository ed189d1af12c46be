// Stand-in for the text printer of OpenTK 1.0's OpenTK.Graphics namespace, which OpenTK 2.0.0 no
// longer ships and no registry serves. It has only the members that src/Game.cs calls: GDI+ draws
// the text into a bitmap, which is shown as a texture on a quad in the current GL coordinates.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

using OpenTK.Graphics.OpenGL;

namespace OpenTK.Graphics
{
    public enum TextPrinterOptions
    {
        // The texture is kept, so the same text is not drawn again on each call.
        Default,
        // The texture is drawn afresh on each call and deleted after it.
        NoCache
    }

    public enum TextAlignment
    {
        Near,
        Far
    }

    public class TextPrinter : IDisposable
    {
        private class Block
        {
            public int Texture;
            public Size Size;
        }

        private Dictionary<Tuple<string, Font, Color, RectangleF, TextAlignment>, Block> blocks =
            new Dictionary<Tuple<string, Font, Color, RectangleF, TextAlignment>, Block>();

        public void Print(string text, Font font, Color color, RectangleF rect)
        {
            Print(text, font, color, rect, TextPrinterOptions.Default, TextAlignment.Near);
        }

        public void Print(string text, Font font, Color color, RectangleF rect, TextPrinterOptions options, TextAlignment alignment)
        {
            var key = Tuple.Create(text, font, color, rect, alignment);
            Block block;
            if (options == TextPrinterOptions.NoCache || !blocks.TryGetValue(key, out block))
            {
                block = Draw(text, font, color, rect, alignment);
                if (options != TextPrinterOptions.NoCache)
                    blocks[key] = block;
            }

            Size size = block.Size;
            GL.Enable(EnableCap.Texture2D);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.BindTexture(TextureTarget.Texture2D, block.Texture);
            GL.Color4(1.0f, 1.0f, 1.0f, 1.0f);
            GL.Begin(PrimitiveType.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(rect.X, rect.Y);
            GL.TexCoord2(0, 1);
            GL.Vertex2(rect.X, rect.Y + size.Height);
            GL.TexCoord2(1, 1);
            GL.Vertex2(rect.X + size.Width, rect.Y + size.Height);
            GL.TexCoord2(1, 0);
            GL.Vertex2(rect.X + size.Width, rect.Y);
            GL.End();
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);

            if (options == TextPrinterOptions.NoCache)
                GL.DeleteTexture(block.Texture);
        }

        // Deletes the kept textures, while the window's GL context is still current.
        public void Dispose()
        {
            foreach (Block block in blocks.Values)
                GL.DeleteTexture(block.Texture);
            blocks.Clear();
        }

        // Lines break at '\n' and wrap at rect.Width; a width or height of 0 sets no limit. With Far
        // alignment each line ends at the rect's right edge.
        private Block Draw(string text, Font font, Color color, RectangleF rect, TextAlignment alignment)
        {
            var block = new Block { Texture = GL.GenTexture() };
            using (var format = new StringFormat())
            {
                format.Alignment = alignment == TextAlignment.Far ? StringAlignment.Far : StringAlignment.Near;
                SizeF measured;
                using (var bitmap = new Bitmap(1, 1))
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    measured = graphics.MeasureString(text, font, rect.Width > 0 ? (int)rect.Width : int.MaxValue, format);
                int width = (int)Math.Ceiling(rect.Width > 0 ? rect.Width : measured.Width);
                int height = (int)Math.Ceiling(rect.Height > 0 ? rect.Height : measured.Height);

                using (var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    using (var brush = new SolidBrush(color))
                    {
                        graphics.Clear(Color.Transparent);
                        graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                        graphics.DrawString(text, font, brush, new RectangleF(0, 0, bitmap.Width, bitmap.Height), format);
                    }
                    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    GL.BindTexture(TextureTarget.Texture2D, block.Texture);
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                    GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                    GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, data.Width, data.Height, 0,
                        OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
                    bitmap.UnlockBits(data);
                    block.Size = bitmap.Size;
                }
            }
            return block;
        }
    }
}
