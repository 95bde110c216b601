using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace JalleDex
{
    /// <summary>
    /// 图片处理
    /// </summary>
    public static class PictureUtils
    {
        /// <summary>
        /// 压缩图片：将 srcPath 的图片以 JPEG（质量 75）另存到 destPath；源文件不存在或不是图片时返回 false
        /// </summary>
        public static bool Compress(string srcPath, string destPath)
        {
            if (!File.Exists(srcPath))
            {
                return false;
            }
            try
            {
                // The using block disposes the image, which releases the lock that FromFile keeps
                // on srcPath.
                using (Image image = Image.FromFile(srcPath))
                {
                    // If no JPEG encoder is installed, First throws and the catch returns false.
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);
                    image.Save(destPath, jpeg, parameters);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
