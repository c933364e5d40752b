/*
 * Turns a raw file into two 8-bit grayscale images, one per camera, and tries to register the
 * first image onto the second. Each image averages three bands of each raw frame. SIFT keypoints
 * are found in both images and matched with FLANN, and the matches are filtered with a ratio test.
 * If enough matches survive, a homography is estimated with RANSAC and used to warp the first
 * image. The results are written as PNG files.
 */
using Jallavia.Breeze.Api.Frames;
using Google.Protobuf.Collections;
using OpenCvSharp;
using OpenCvSharp.Features2D;
using System.Data;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing
{
    public class Surf
    {
        /// <summary>
        /// Row 0 holds camera 1's band indices and row 1 holds camera 2's. Cast&lt;int&gt; flattens
        /// the array to {0,1,2,3,4,5}, which is the set of bands requested from the file.
        /// </summary>
        private readonly int[,] _bands = { { 0, 1, 2 }, { 3, 4, 5 } };
        public void FixImage(IRawFile rawFile, int hessianThreshold)
        {
            var cams = GetGrayImg(rawFile);

            // Keeps at most 50 of the strongest features in each image.
            using (var detector = SIFT.Create(nFeatures: 50, nOctaveLayers:3, contrastThreshold:0.04, edgeThreshold:10, sigma: 1.6))
            using (var descriptors1 = OutputArray.Create(new Mat()))
            using (var descriptors2 = OutputArray.Create(new Mat()))
            {
                // Detect keypoints of original image
                detector.DetectAndCompute(InputArray.Create(cams[0]), null, out var keypoints1, descriptors1);
                detector.DetectAndCompute(InputArray.Create(cams[1]), null, out var keypoints2,  descriptors2);

                using (var matcher = DescriptorMatcher.Create("FlannBased"))
                {
                    // This is a ratio test on the two nearest neighbours. For example, distances
                    // of 60 and 100 are kept because 60 < 70, while 80 and 100 are dropped.
                    var goodMatches = matcher.KnnMatch(descriptors1.GetMat(), descriptors2.GetMat(), 2)
                        .Where(match => match[0].Distance < 0.7f * match[1].Distance)
                        .Select(match => match[0])
                        .ToList();

                    // FindHomography needs at least four point pairs, so the count must be above
                    // three.
                    if (goodMatches.Count > 3)
                    {
                        // Extract location of good matches
                        var points1 = goodMatches.Select(m => keypoints1[m.QueryIdx]).Select(k => k.Pt);
                        // QueryIdx refers to image 1's keypoints and TrainIdx to image 2's,
                        // because descriptors1 was passed as the query set.
                        var points2 = goodMatches.Select(m => keypoints2[m.TrainIdx]).Select(k => k.Pt);

                        using (var a1 = InputArray.Create(points1))
                        using (var a2 = InputArray.Create(points2))
                        {
                            using (var mask = OutputArray.Create(new Mat())) // Additional mask for valid pixels
                            using (var h1 = Cv2.FindHomography(a1, a2, HomographyMethods.Ransac, mask: mask))
                            using (var dst = OutputArray.Create(new Mat())) // Destination
                            {
                                // Size takes width then height, so the output is 384 columns by
                                // 1060 rows, the same as the inputs.
                                Cv2.WarpPerspective(cams[0], dst, h1,new Size(384,1060));
                                Cv2.ImWrite("D:\\PostProcessing\\matches.png",dst.GetMat());
                            }
                        }
                    }
                }
                // The two grayscale inputs are written whether or not a homography was found.
                Cv2.ImWrite("D:\\PostProcessing\\test1.png", cams[0]);
                Cv2.ImWrite("D:\\PostProcessing\\test2.png", cams[1]);
            }
        }
        private IList<Mat> GetGrayImg(IRawFile rawFile)
        {
            int img1Rows = 1060;
            int img2Rows = 1060;
            
            int img1Cols = 384;
            int img2Cols = 384;

            int scaleCam1 = 255;
            int scaleCam2 = 255;

            Mat img1 = new Mat(img1Rows, img1Cols, MatType.CV_8UC1, Scalar.All(0));
            Mat img2 = new Mat(img2Rows, img2Cols, MatType.CV_8UC1, Scalar.All(0));
            int count = 0;
            // Each item is a list of frames, and only its first frame is used. That frame fills
            // image row count.
            foreach (List<RawFrame> frame in rawFile.ReadFramesIterator(1, _bands.Cast<int>().ToArray()))
            {
                // Reading stops after 1060 rows. If the file has fewer frames, the remaining rows
                // stay 0 from the Scalar.All(0) fill.
                if (count >= img1Rows || count >= img2Rows)
                {
                    break;
                }
                RawFrame rawframe = frame[0];
                for (int c = 0; c < img1.Cols; c++)
                {
                    // The division by scaleCam1 and the multiplication by 255 cancel. For example,
                    // band values 30, 60 and 90 average to 60, giving a pixel value of 60.
                    img1.Set<byte>(count, c, (byte)(((rawframe[_bands[0,0],c] + rawframe[_bands[0,1],c] + rawframe[_bands[0,2],c])/3f/scaleCam1)*255));
                }
                for (int c = 0; c < img2.Cols; c++)
                {
                    img2.Set<byte>(count, c, (byte)(((rawframe[_bands[1, 0], c] + rawframe[_bands[1, 1], c] + rawframe[_bands[1, 2], c]) / 3f / scaleCam2) * 255));
                }
                count++;
            }
            // FixImage indexes this result as [0] for camera 1 and [1] for camera 2.
            return new Mat[] { img1, img2 };
        }
    }
}
