using System;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.Drawing;

namespace Helper
{
    /// <summary>
    /// Shrinks contact photos to fit a 160×160 box and writes them as JPEG next to the source.
    /// </summary>
    public static class PhotoResizer
    {
        private const Int32 PHOTO_BOX_SIZE = 160;

        public static String resizeImage(String pathToImage, String fileName)
        {
            String photoTargetPath = Helper.PhotoResizer.GetPathToResizedImage(pathToImage);

            try
            {
                Size conversionSize = new Size(PHOTO_BOX_SIZE, PHOTO_BOX_SIZE);

                Image original = Image.FromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(pathToImage)));

                Int32 originalWidth = original.Width;
                Int32 originalHeight = original.Height;

                //check if a resize is needed -- this is an extra precaution from outlook
                //the photo is larger than the desired specs
                if (originalHeight <= PHOTO_BOX_SIZE && originalWidth <= PHOTO_BOX_SIZE)//smaller than our conversion size we return the original file
                {
                    original.Dispose();

                    return pathToImage;
                }

                // Scales by the smaller ratio so both sides fit: 800×400 gives min(0.2, 0.4) =
                // 0.2, producing 160×80.
                float resizePercentage = GetResizePercentage(originalWidth, originalHeight,
                                                    conversionSize);

                int newWidth = (int)(originalWidth * resizePercentage);
                int newHeight = (int)(originalHeight * resizePercentage);

                Bitmap convertedBitmap = new Bitmap(newWidth, newHeight);

                //Get a graphics object from a converted (image) 
                Graphics convertedGraphic = Graphics.FromImage(convertedBitmap);

                //Set the properties for the result image
                convertedGraphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

                //Draw the original image in the new graphics object.
                convertedGraphic.DrawImage(original, 0, 0, newWidth, newHeight);
                convertedGraphic.Dispose();

                //before saving it to the destination, we need to see if the file is jpg or something
                // e.g. not inside our encoder collection, in that case we need to post-process it into jpeg
                ImageCodecInfo jpgEncoder;
                EncoderParameters myEncoderParameters;
                System.Drawing.Imaging.Encoder myEncoder;
                EncoderParameter myEncoderParameter;

                try
                {
                    // Get an ImageCodecInfo object that represents the JPEG codec.
                    jpgEncoder = GetEncoder(ImageFormat.Jpeg);

                    // Create an Encoder object based on the GUID                
                    // for the Quality parameter category.
                    myEncoder = System.Drawing.Imaging.Encoder.Quality;

                    myEncoderParameters = new EncoderParameters(1);

                    // Save the converted image.
                    myEncoderParameter = new EncoderParameter(myEncoder, 95L);

                    myEncoderParameters.Param[0] = myEncoderParameter;
                    // Quality 95 on a 0–100 scale. If no JPEG codec is found the encoder is null
                    // and Save throws, which leads to the empty-string return.
                    using (System.IO.Stream target = System.IO.File.Create(photoTargetPath))
                        convertedBitmap.Save(target, jpgEncoder, myEncoderParameters);
                }
                catch(Exception ex)
                {
                    convertedBitmap.Dispose();
                    original.Dispose();

                    return String.Empty;
                }

                // Free up the memory -- Dispose Object
                convertedBitmap.Dispose();
                original.Dispose();

                return photoTargetPath;
            }
            catch
            {
                return string.Empty;
            }
        }

        //return the encoder!
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // The JPEG entry from the decoder list is passed to Save as an encoder.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        private static String GetPathToResizedImage(String pathToImage)
        {
            // Only the file's extension is cut, so "C:\a.b\pic.png" becomes "C:\a.b\pic_resized.jpg".
            return System.IO.Path.ChangeExtension(pathToImage, null) + "_resized.jpg";
        }

        private static float GetResizePercentage(int sourceWidth, int sourceHeight,
                                         Size conversionSize)
        {
            float percentToResizeImage = 0;
            float widthPercent = 0;
            float heightPercent = 0;

            widthPercent = ((float)conversionSize.Width / (float)sourceWidth);
            heightPercent = ((float)conversionSize.Height / (float)sourceHeight);

            if (heightPercent < widthPercent)
            {
                percentToResizeImage = heightPercent;
            }
            else
            {
                percentToResizeImage = widthPercent;
            }

            return percentToResizeImage;
        }
    }
}
