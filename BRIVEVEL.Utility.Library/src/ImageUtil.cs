/*
 * Resizes or crops images with GDI+ and either saves the result as a JPEG file or returns it as
 * encoded bytes, and can paint white corners onto a copy of an image so it looks rounded. The path
 * and stream overloads that write a file all pass the decoded image to the Image overload. That
 * overload works out an output size and a source rectangle from the mode, draws that part of the
 * source onto a new bitmap, can stamp a watermark, and saves. The two overloads that return bytes
 * repeat the same size arithmetic, with the mode given as a string or an ImageMode, and encode
 * into memory. Once they reach their save step, the MakeThumbnail overloads dispose the source
 * image they drew from.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace BRIVEVEL.Utility.Library
{
    /// <summary>
    /// Every member besides the constructor is static, so an instance carries no state.
    /// </summary>
    public class ImageUtil
    {
        public ImageUtil()
        {
        }

        #region MakeThumbnail
        ///<summary>
        /// 按指定大小裁剪图片
        ///</summary>
        ///<param name="originalImagePath">源图路径</param>
        ///<param name="thumbnailPath">缩略图路径</param>
        ///<param name="width">生成缩略图宽度</param>
        ///<param name="height">生成缩略图高度</param>
        ///<param name="mode">生成缩略图的方式(Equal-等比缩放;HW-指定高宽缩放（可能变形）;W-指定宽，高按比例;H-指定高，宽按比例;Cut-指定高宽裁减（不变形）)</param>
        public static void MakeThumbnail(string originalImagePath, string thumbnailPath, int width, int height, string mode = "Cut", bool isaddwatermark = false, int quality = 100)
        {
            // Image.FromFile keeps the file open until the image is disposed. The callee disposes
            // the image once it has saved, which releases the file. The watermark position is
            // fixed to ImagePosition.Default and no custom watermark file is passed.
            MakeThumbnail(Image.FromFile(originalImagePath), thumbnailPath, width, height, mode, isaddwatermark, ImagePosition.Default, null, quality);
        }

        ///<summary>
        /// 按指定大小裁剪图片
        ///</summary>
        ///<param name="originalImageStream">源图文件流</param>
        ///<param name="thumbnailPath">缩略图路径</param>
        ///<param name="width">生成缩略图宽度</param>
        ///<param name="height">生成缩略图高度</param>
        ///<param name="mode">生成缩略图的方式(Equal-等比缩放;HW-指定高宽缩放（可能变形）;W-指定宽，高按比例;H-指定高，宽按比例;Cut-指定高宽裁减（不变形）)</param>
        public static void MakeThumbnail(Stream originalImageStream, string thumbnailPath, int width, int height, string mode = "Cut", bool isaddwatermark = false, int quality = 100)
        {
            // Image.FromStream needs the stream open for the image's lifetime, so the caller must
            // keep originalImageStream open until this call returns.
            MakeThumbnail(Image.FromStream(originalImageStream), thumbnailPath, width, height, mode, isaddwatermark, ImagePosition.Default, null, quality);
        }

        ///<summary>
        /// 按指定大小裁剪图片
        ///</summary>
        ///<param name="originalImageStream">源图文件流</param>
        ///<param name="thumbnailPath">缩略图路径</param>
        ///<param name="width">生成缩略图宽度</param>
        ///<param name="height">生成缩略图高度</param>
        ///<param name="mode">生成缩略图的方式(Equal-等比缩放;HW-指定高宽缩放（可能变形）;W-指定宽，高按比例;H-指定高，宽按比例;Cut-指定高宽裁减（不变形）)</param>
        public static void MakeThumbnail(Stream originalImageStream, string thumbnailPath, int width, int height, string mode = "Cut", bool isaddwatermark = false)
        {
            // With no quality argument, the Image overload's defaults apply: quality 100, and a
            // null waterImage, which makes a requested watermark come from watermarker.png.
            MakeThumbnail(Image.FromStream(originalImageStream), thumbnailPath, width, height, mode, isaddwatermark, ImagePosition.Default);
        }

        ///<summary>
        /// 按指定大小裁剪图片
        ///</summary>
        ///<param name="originalImageStream">源图文件流</param>
        ///<param name="thumbnailPath">缩略图路径</param>
        ///<param name="width">生成缩略图宽度</param>
        ///<param name="height">生成缩略图高度</param>
        ///<param name="mode">生成缩略图的方式(Equal-等比缩放;HW-指定高宽缩放（可能变形）;W-指定宽，高按比例;H-指定高，宽按比例;Cut-指定高宽裁减（不变形）)</param>
        public static void MakeThumbnail(Stream originalImageStream, string thumbnailPath, int width, int height, string mode = "Cut")
        {
            // isaddwatermark is fixed to false, so this overload never stamps a watermark.
            MakeThumbnail(Image.FromStream(originalImageStream), thumbnailPath, width, height, mode, false, ImagePosition.Default);
        }
        ///<summary>
        /// 按指定大小裁剪图片
        ///</summary>
        ///<param name="originalImage">源图Image</param>
        ///<param name="thumbnailPath">缩略图路径</param>
        ///<param name="width">生成缩略图宽度</param>
        ///<param name="height">生成缩略图高度</param>
        ///<param name="mode">生成缩略图的方式(Equal-等比缩放;HW-指定高宽缩放（可能变形）;W-指定宽，高按比例;H-指定高，宽按比例;Cut-指定高宽裁减（不变形）)</param>
        public static void MakeThumbnail(Image originalImage, string thumbnailPath, int width, int height, string mode, bool isaddwatermark, ImagePosition imagePosition, string waterImage = null, int quality = 100)
        {
            // tow and toh become the size of the output bitmap. toX, toY, newW and newH describe
            // the part of the source drawn into it, and by default that is the whole image.
            int tow = width;
            int toh = height;
            int toX = 0;
            int toY = 0;
            int newW = originalImage.Width;
            int newH = originalImage.Height;

            // The mode is matched case-sensitively against W, H, Cut and Fit. Any other string,
            // null included, keeps width x height and the full source rectangle, so the whole
            // picture is stretched to that size.
            switch (mode)
            {
                case "W"://指定宽，高按比例
                    // Integer division drops the fraction: an 800x600 source with width 200 gives
                    // toh = 600*200/800 = 150.
                    toh = originalImage.Height * width / originalImage.Width;
                    break;
                case "H"://指定高，宽按比例
                    // For an 800x600 source and height 100, tow = 800*100/600 = 133, the fraction
                    // dropped.
                    tow = originalImage.Width * height / originalImage.Height;
                    break;
                case "Cut"://指定高宽裁减
                    // Cut keeps the output at exactly width x height. When the source is at least
                    // that large both ways, it is cropped, centred, to the target's aspect ratio
                    // and then scaled down.
                    if (originalImage.Width >= tow && originalImage.Height >= toh)
                    {//源图宽高大于预计的图的宽高
                        // A source that is wider in proportion keeps its full height and loses
                        // columns from both sides. Example: 800x600 into 200x200 gives newW =
                        // 600*200/200 = 600 and toX = (800-600)/2 = 100, so columns 100 to 699 are
                        // drawn.
                        if ((double)originalImage.Width / (double)originalImage.Height > (double)tow / (double)toh)
                        {
                            newH = originalImage.Height;
                            newW = originalImage.Height * tow / toh;
                            toY = 0;
                            toX = (originalImage.Width - newW) / 2;
                        }
                        else
                        {
                            newW = originalImage.Width;
                            // Here height equals toh, because Cut does not change toh before this
                            // point. Example: 600x800 into 200x200 gives newH = 600*200/200 = 600
                            // and toY = (800-600)/2 = 100.
                            newH = originalImage.Width * height / tow;
                            toX = 0;
                            toY = (originalImage.Height - newH) / 2;
                        }
                    }
                    else
                    {//源图宽或者高小于预计的图的宽高
                        // A source smaller in either direction is not scaled. The source rectangle
                        // has the output's size and is centred on the image, so the mapping is
                        // 1:1. Example: 100x80 into 200x200 gives toX = -50 and toY = -60, and the
                        // picture sits in the middle with background around it.
                        toX = (originalImage.Width - tow) / 2;
                        toY = (originalImage.Height - toh) / 2;
                        newW = tow;
                        newH = toh;
                    }
                    break;
                case "Fit"://最大自适应，长宽至少一边大于新图片的长宽，取两个比例中的较小的比例算出新长宽，然后条带白色背景
                    // Fit shrinks the output so the whole source fits inside width x height with
                    // its aspect ratio kept, and the source rectangle stays the full image. No
                    // branch makes the output larger than the source.
                    if (originalImage.Width > tow && originalImage.Height > toh)
                    {//源图宽高大于预计的图的宽高
                        // The side that overshoots more decides the scale. Example: 800x600 into
                        // 200x200 has ratio 1.33 > 1, so toh = 600*200/800 = 150 and the output is
                        // 200x150.
                        if ((double)originalImage.Width / (double)originalImage.Height > (double)tow / (double)toh)
                        {
                            toh = originalImage.Height * width / originalImage.Width;
                        }
                        else
                        {
                            tow = originalImage.Width * height / originalImage.Height;
                        }
                    }
                    else
                    {//源图宽或者高小于预计的图的宽高
                        // When only one side is too large, that side is brought down to the limit
                        // and the other scales with it. Example: 300x100 into 200x200 gives toh =
                        // 100*200/300 = 66.
                        if (originalImage.Width > tow)
                        {//源图宽原图预计的图，高小于预计
                            toh = originalImage.Height * width / originalImage.Width;
                        }
                        else if (originalImage.Height > toh)
                        {//高大于预计，宽小于预计
                            tow = originalImage.Width * height / originalImage.Height;
                        }
                        else
                        {//宽高都小于预计，按原图尺寸保存
                            // A source that already fits is copied at its own size, with the
                            // source and output rectangles equal.
                            tow = originalImage.Width;
                            toh = originalImage.Height;
                            newW = tow;
                            newH = toh;
                        }
                    }
                    break;
                default:
                    break;
            }

            //新建一个bmp图片
            Image bitmap = new Bitmap(tow, toh);

            //新建一个画板
            Graphics newCtx = Graphics.FromImage(bitmap);

            //设置高质量插值法
            newCtx.InterpolationMode = InterpolationMode.High;
            // These settings, with the High interpolation set just above, trade speed for smoother
            // resampling and edges.
            newCtx.SmoothingMode = SmoothingMode.HighQuality;
            newCtx.PixelOffsetMode = PixelOffsetMode.HighQuality;
            newCtx.CompositingQuality = CompositingQuality.HighQuality;

            //设置背景为白色
            newCtx.Clear(Color.White);

            //在指定位置并且按指定大小绘制原图片的指定部分
            newCtx.DrawImage(originalImage, new Rectangle(0, 0, tow, toh),
                new Rectangle(toX, toY, newW, newH), GraphicsUnit.Pixel);

            //编码质量的名称空间包含用于图像品质级别的Encoder对象。参数包含值 

            EncoderParameters encoderParams = new EncoderParameters();
            // The JPEG encoder reads quality as a long from 0 to 100. It only takes effect when a
            // JPEG codec is found below.
            long[] qualityValue = new long[1];
            qualityValue[0] = quality;// 100全质量
            EncoderParameter encoderParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualityValue);
            // The parameterless EncoderParameters holds exactly one slot, and this line fills it.
            encoderParams.Param[0] = encoderParam;

            //获得包含有关适当图像编码器的信息的ImageCodecInfo 对象。            
            ImageCodecInfo[] arrayICI = ImageCodecInfo.GetImageEncoders();
            ImageCodecInfo jpegICIinfo = null;
            // Looks for the installed encoder whose FormatDescription is exactly "JPEG". If none
            // matches, jpegICIinfo stays null and the save falls back to ImageFormat.Jpeg, which
            // does not use the quality setting.
            for (int x = 0; x < arrayICI.Length; x++)
            {
                if (arrayICI[x].FormatDescription.Equals("JPEG"))
                {
                    jpegICIinfo = arrayICI[x];
                    break;
                }
            }

            // The watermark is painted on the same canvas after the thumbnail, so it sits on top
            // and is part of the saved file.
            if (isaddwatermark)
            {
                if (string.IsNullOrEmpty(waterImage))
                {
                    // With no name given, the mark is watermarker.png. Path.Combine resolves a
                    // relative name against the application base directory and keeps an absolute
                    // path as it is.
                    waterImage = "watermarker.png";
                }

                Image waterimg = Image.FromFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, waterImage));
                int xpos, ypos;
                int ha = waterimg.Height;
                int wa = waterimg.Width;
                // Positions are measured against the output size, not the source. Example: for a
                // 200x150 thumbnail and a 50x20 mark, RigthBottom gives (200-50-70, 150-20-70) =
                // (80, 60). An output smaller than the mark plus 70 gives negative coordinates,
                // and part of the mark then falls outside.
                int rha = toh;
                int rwa = tow;
                switch (imagePosition)
                {
                    case ImagePosition.LeftBottom:
                        // The corner positions keep the mark 70 px in from both edges of their corner.
                        xpos = 70;
                        ypos = rha - ha - 70;
                        break;
                    case ImagePosition.LeftTop:
                        xpos = 70;
                        ypos = 70;
                        break;
                    case ImagePosition.RightTop:
                        xpos = rwa - wa - 70;
                        ypos = 70;
                        break;
                    case ImagePosition.RigthBottom:
                        xpos = rwa - wa - 70;
                        ypos = rha - ha - 70;
                        break;
                    default:
                        // Any other position, ImagePosition.Default included, puts the mark 10 px
                        // from the left on the top edge.
                        xpos = 10;
                        ypos = 0;
                        break;
                }
                // The mark is drawn at its own pixel size and is not scaled to the thumbnail.
                newCtx.DrawImage(waterimg, new Rectangle(xpos, ypos, waterimg.Width, waterimg.Height), 0, 0, waterimg.Width, waterimg.Height, GraphicsUnit.Pixel);
                waterimg.Dispose();
            }
            try
            {
                //以jpg格式保存缩略图
                if (jpegICIinfo != null)
                {
                    bitmap.Save(thumbnailPath, jpegICIinfo, encoderParams);
                }
                else
                {
                    bitmap.Save(thumbnailPath, ImageFormat.Jpeg);
                }
            }
            finally
            {
                // originalImage is disposed here too, so the Image passed in belongs to this
                // method from the call onward and the caller must not use it afterwards.
                originalImage.Dispose();
                bitmap.Dispose();
                newCtx.Dispose();
            }
        }
        /// <summary>
        /// 按指定大小裁剪图片
        /// </summary>
        /// <param name="stream">源图片流</param>
        /// <param name="width">生成缩略图宽度</param>
        /// <param name="height">生成缩略图高度</param>
        /// <param name="mode">生成缩略图的方式</param>
        /// <param name="imageExt">图片类型：BMP、JPEG、JPG、GIF、PNG</param>
        public static byte[] MakeThumbnail(Stream stream, int width, int height, string mode, string imageExt, int InterpolationMode = 2)
        {
            // Repeats the size and source-rectangle arithmetic of the file-writing overload, so
            // its W, H, Cut and Fit examples hold here as well. Instead of writing a JPEG file, it
            // returns bytes in the format named by imageExt.
            System.Drawing.Image originalImage = System.Drawing.Image.FromStream(stream);
            int tow = width;
            int toh = height;
            int toX = 0;
            int toY = 0;
            int newW = originalImage.Width;
            int newH = originalImage.Height;

            // Mode strings match case-sensitively. Anything else stretches the whole image to
            // width x height.
            switch (mode)
            {
                case "W"://指定宽，高按比例
                    toh = originalImage.Height * width / originalImage.Width;
                    break;
                case "H"://指定高，宽按比例
                    tow = originalImage.Width * height / originalImage.Height;
                    break;
                case "Cut"://指定高宽裁减
                    if (originalImage.Width >= tow && originalImage.Height >= toh)
                    {//源图宽高大于预计的图的宽高
                        if ((double)originalImage.Width / (double)originalImage.Height > (double)tow / (double)toh)
                        {
                            newH = originalImage.Height;
                            // Example: 1000x500 into 300x200 has ratio 2 > 1.5, so newW =
                            // 500*300/200 = 750 and toX = (1000-750)/2 = 125.
                            newW = originalImage.Height * tow / toh;
                            toY = 0;
                            toX = (originalImage.Width - newW) / 2;
                        }
                        else
                        {
                            newW = originalImage.Width;
                            newH = originalImage.Width * height / tow;
                            toX = 0;
                            toY = (originalImage.Height - newH) / 2;
                        }
                    }
                    else
                    {//源图宽或者高小于预计的图的宽高
                        // A smaller source is drawn at 1:1 and centred, and the uncovered margins
                        // keep the transparent background set below.
                        toX = (originalImage.Width - tow) / 2;
                        toY = (originalImage.Height - toh) / 2;
                        newW = tow;
                        newH = toh;
                    }
                    break;
                case "Fit"://最大自适应，长宽至少一边大于新图片的长宽，取两个比例中的较小的比例算出新长宽，然后条带白色背景
                    if (originalImage.Width > tow && originalImage.Height > toh)
                    {//源图宽高大于预计的图的宽高
                        if ((double)originalImage.Width / (double)originalImage.Height > (double)tow / (double)toh)
                        {
                            toh = originalImage.Height * width / originalImage.Width;
                        }
                        else
                        {
                            // Example: 600x900 into 300x300 overshoots more in height, so tow =
                            // 600*300/900 = 200 and the output is 200x300.
                            tow = originalImage.Width * height / originalImage.Height;
                        }
                    }
                    else
                    {//源图宽或者高小于预计的图的宽高
                        if (originalImage.Width > tow)
                        {//源图宽原图预计的图，高小于预计
                            toh = originalImage.Height * width / originalImage.Width;
                        }
                        else if (originalImage.Height > toh)
                        {//高大于预计，宽小于预计
                            tow = originalImage.Width * height / originalImage.Height;
                        }
                        else
                        {//宽高都小于预计，按原图尺寸保存
                            tow = originalImage.Width;
                            toh = originalImage.Height;
                            newW = tow;
                            newH = toh;
                        }
                    }
                    break;
                default:
                    break;
            }

            //新建一个图片
            System.Drawing.Image bitmap = new System.Drawing.Bitmap(tow, toh);

            //新建一个画板
            System.Drawing.Graphics newCtx = System.Drawing.Graphics.FromImage(bitmap);


            //设置高质量插值法
            newCtx.InterpolationMode = (System.Drawing.Drawing2D.InterpolationMode)InterpolationMode;

            //设置高质量,低速度呈现平滑程度
            newCtx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            // The InterpolationMode argument is cast straight to the enum, and the default 2 is
            // InterpolationMode.High. Unlike the file-writing overload, the canvas is cleared to
            // transparent, so uncovered areas stay transparent in formats that keep alpha, such as
            // PNG.
            newCtx.Clear(System.Drawing.Color.Transparent);

            //在指定位置并且按指定大小绘制原图片的指定部分
            newCtx.DrawImage(originalImage, new System.Drawing.Rectangle(0, 0, tow, toh),
                new System.Drawing.Rectangle(toX, toY, newW, newH),
                System.Drawing.GraphicsUnit.Pixel);

            // dealFlag only turns true after the switch, and the catch rethrows, so a failed save
            // reaches the caller as an exception.
            bool dealFlag = false;
            MemoryStream ms = new MemoryStream();
            try
            {
                // imageExt is matched without a leading dot and in any case. ".jpg" or an unlisted
                // type such as "tiff" writes nothing, and the method then returns an empty array.
                switch (imageExt.ToLower())
                {
                    case "jpg":
                    case "jpeg":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        break;
                    case "bmp":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                        break;
                    case "gif":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                        break;
                    case "png":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    default:
                        break;
                }
                dealFlag = true;
            }
            catch
            {
                dealFlag = false;
                throw;
            }
            finally
            {
                originalImage.Dispose();
                bitmap.Dispose();
                newCtx.Dispose();
                // The stream is disposed before ToArray runs. MemoryStream.ToArray still returns
                // the written bytes after the stream is closed.
                ms.Dispose();
            }
            return dealFlag ? ms.ToArray() : null;
        }
        /// <summary>
        /// 按指定大小裁剪图片
        /// </summary>
        /// <param name="stream">源图片流</param>
        /// <param name="width">生成缩略图宽度</param>
        /// <param name="height">生成缩略图高度</param>
        /// <param name="mode">生成缩略图的方式</param>
        /// <param name="imageExt">图片类型：BMP、JPEG、JPG、GIF、PNG</param>
        public static byte[] MakeThumbnail(Stream stream, int width, int height, ImageMode mode, string imageExt, int InterpolationMode = 2)
        {
            // Same algorithm as the overload that takes the mode as a string. ImageMode members
            // other than W, H, Cut and Fit take the stretching default.
            Image originalImage = Image.FromStream(stream);
            int tow = width;
            int toh = height;
            int toX = 0;
            int toY = 0;
            int newW = originalImage.Width;
            int newH = originalImage.Height;

            switch (mode)
            {
                case ImageMode.W://指定宽，高按比例
                    toh = originalImage.Height * width / originalImage.Width;
                    break;
                case ImageMode.H://指定高，宽按比例
                    tow = originalImage.Width * height / originalImage.Height;
                    break;
                case ImageMode.Cut://指定高宽裁减
                    // Cut branches as in the string version: a source at least width x height is
                    // cropped around its centre, and a smaller one is drawn unscaled and centred.
                    if (originalImage.Width >= tow && originalImage.Height >= toh)
                    {//源图宽高大于预计的图的宽高
                        if ((double)originalImage.Width / (double)originalImage.Height > (double)tow / (double)toh)
                        {
                            newH = originalImage.Height;
                            newW = originalImage.Height * tow / toh;
                            toY = 0;
                            toX = (originalImage.Width - newW) / 2;
                        }
                        else
                        {
                            newW = originalImage.Width;
                            newH = originalImage.Width * height / tow;
                            toX = 0;
                            toY = (originalImage.Height - newH) / 2;
                        }
                    }
                    else
                    {//源图宽或者高小于预计的图的宽高
                        toX = (originalImage.Width - tow) / 2;
                        toY = (originalImage.Height - toh) / 2;
                        newW = tow;
                        newH = toh;
                    }
                    break;
                case ImageMode.Fit://最大自适应，长宽至少一边大于新图片的长宽，取两个比例中的较小的比例算出新长宽，然后条带白色背景
                    if (originalImage.Width > tow && originalImage.Height > toh)
                    {//源图宽高大于预计的图的宽高
                        if ((double)originalImage.Width / (double)originalImage.Height > (double)tow / (double)toh)
                        {
                            toh = originalImage.Height * width / originalImage.Width;
                        }
                        else
                        {
                            tow = originalImage.Width * height / originalImage.Height;
                        }
                    }
                    else
                    {//源图宽或者高小于预计的图的宽高
                        // Example: 400x100 into 300x300 overshoots only in width, so toh =
                        // 100*300/400 = 75 and the output is 300x75.
                        if (originalImage.Width > tow)
                        {//源图宽原图预计的图，高小于预计
                            toh = originalImage.Height * width / originalImage.Width;
                        }
                        else if (originalImage.Height > toh)
                        {//高大于预计，宽小于预计
                            tow = originalImage.Width * height / originalImage.Height;
                        }
                        else
                        {//宽高都小于预计，按原图尺寸保存
                            tow = originalImage.Width;
                            toh = originalImage.Height;
                            newW = tow;
                            newH = toh;
                        }
                    }
                    break;
                default:
                    break;
            }

            //新建一个图片
            Image bitmap = new Bitmap(tow, toh);

            //新建一个画板
            Graphics newCtx = Graphics.FromImage(bitmap);

            //设置高质量插值法
            newCtx.InterpolationMode = (System.Drawing.Drawing2D.InterpolationMode)InterpolationMode;

            //设置高质量,低速度呈现平滑程度
            newCtx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            newCtx.Clear(System.Drawing.Color.Transparent);

            //在指定位置并且按指定大小绘制原图片的指定部分
            newCtx.DrawImage(originalImage, new System.Drawing.Rectangle(0, 0, tow, toh),
                new System.Drawing.Rectangle(toX, toY, newW, newH),
                System.Drawing.GraphicsUnit.Pixel);

            bool dealFlag = false;
            MemoryStream ms = new MemoryStream();
            try
            {
                // The extension rules match the string-mode overload: jpg, jpeg, bmp, gif or png
                // in any case. Anything else yields an empty array.
                switch (imageExt.ToLower())
                {
                    case "jpg":
                    case "jpeg":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        break;
                    case "bmp":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                        break;
                    case "gif":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                        break;
                    case "png":
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    default:
                        break;
                }
                dealFlag = true;
            }
            catch
            {
                dealFlag = false;
                throw;
            }
            finally
            {
                originalImage.Dispose();
                bitmap.Dispose();
                newCtx.Dispose();
                ms.Dispose();
            }
            return dealFlag ? ms.ToArray() : null;
        }

        public static void CreateWatermark(Graphics g)
        {
        }
        #endregion
        #region CreateRoundedCorner
        /// <summary>
        /// Draws on a clone, so fromImg is neither changed nor disposed. The caller owns both
        /// images.
        /// </summary>
        public static Image CreateRoundedCorner(Image fromImg, ImagePosition sCornerLocation)
        {
            Image fromImage = fromImg.Clone() as Image;
            // The radius is a seventh of the width, truncated, and is used for the height as well.
            // A 700-pixel-wide image gets 100-pixel corners.
            int radius = fromImage.Width / 7;
            Graphics g = Graphics.FromImage(fromImage);

            //高质量绘制      

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            // The path covers only the corner areas outside the arcs, so filling it paints those
            // corners white and leaves the rest of the picture as it was.
            GraphicsPath gp = CreateRoundRectanglePath(new Rectangle(0, 0, fromImage.Width, fromImage.Height), radius, sCornerLocation);

            Brush brush = new SolidBrush(Color.White);

            // The outline is stroked with a one-pixel pen built from the same white brush, before
            // the fill.
            using (var pen = new Pen(brush)) g.DrawPath(pen, gp);

            g.FillPath(brush, gp);

            g.Dispose(); gp.Dispose(); brush.Dispose();

            return fromImage;
        }

        /// <summary>
        /// Each corner is a quarter-circle arc inside a 2r by 2r box at that corner, plus a line
        /// through the corner point. GraphicsPath joins the arc's end to the line's start, so the
        /// figure encloses the area between the arc and the corner. Example: LeftTop with r = 100
        /// runs from (0,100) along the arc to (100,0), then to (0,0) and back to (0,100).
        /// </summary>
        private static GraphicsPath CreateRoundRectanglePath(Rectangle rect, int radius, ImagePosition sPosition)
        {
            GraphicsPath gp = new GraphicsPath();
            // A position with no case here leaves the path empty, so nothing is painted.
            switch (sPosition)
            {
                case ImagePosition.LeftTop:
                    gp.AddArc(rect.Left, rect.Top, radius * 2, radius * 2, 180, 90);
                    gp.AddLine(rect.Left, rect.Top, rect.Left, rect.Top + radius);
                    break;
                case ImagePosition.RightTop:
                    gp.AddArc(rect.Right - radius * 2, rect.Top, radius * 2, radius * 2, 270, 90);
                    gp.AddLine(rect.Right, rect.Top, rect.Right - radius, rect.Top);
                    break;
                case ImagePosition.LeftBottom:
                    gp.AddArc(rect.Left, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                    gp.AddLine(rect.Left, rect.Bottom - radius, rect.Left, rect.Bottom);
                    break;
                case ImagePosition.RigthBottom:
                    gp.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                    gp.AddLine(rect.Right - radius, rect.Bottom, rect.Right, rect.Bottom);
                    break;
                // Default builds all four corners. CloseAllFigures after each one closes it and
                // starts a new figure, so the next arc is not joined to the previous corner by a
                // line.
                case ImagePosition.Default:
                    gp.AddArc(rect.Left, rect.Top, radius * 2, radius * 2, 180, 90);
                    gp.AddLine(rect.Left, rect.Top, rect.Left, rect.Top + radius);
                    gp.CloseAllFigures();
                    gp.AddArc(rect.Right - radius * 2, rect.Top, radius * 2, radius * 2, 270, 90);
                    gp.AddLine(rect.Right, rect.Top, rect.Right - radius, rect.Top);
                    gp.CloseAllFigures();
                    gp.AddArc(rect.Left, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                    gp.AddLine(rect.Left, rect.Bottom - radius, rect.Left, rect.Bottom);
                    gp.CloseAllFigures();
                    gp.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                    gp.AddLine(rect.Right - radius, rect.Bottom, rect.Right, rect.Bottom);
                    gp.CloseAllFigures();
                    break;
            }
            return gp;
        }
        #endregion
    }
}
