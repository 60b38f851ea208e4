/*
 * Builds a colour-coded comparison image from two bitmaps of equal size. Both are read as 32-bit
 * BGRA bytes, and each pixel is classed as ink or background with a brightness threshold. Pixels
 * inked in both come out grey, or yellow when their colours differ. Ink only in the new bitmap is
 * red, ink only in the old one is cyan, and shared background is transparent.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PdfiumViewer;
using Tesseract;

namespace ProofreadingApp.Services
{
    public class ImagingService
    {
        public Bitmap GenerateDifferenceImage(Bitmap bmpOld, Bitmap bmpNew)
        {
            // Bitmaps of different sizes give null rather than an exception.
            if (bmpOld.Width != bmpNew.Width || bmpOld.Height != bmpNew.Height) return null;
            int width = bmpOld.Width;
            int height = bmpOld.Height;
            Bitmap res = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData dOld = null, dNew = null, dRes = null;
            bool done = false;
            try {
                dOld = bmpOld.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                dNew = bmpNew.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                dRes = res.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // All three locks use 32 bits per pixel at the same width, so one stride-based
                // length covers each buffer. Every pixel is four bytes, in blue, green, red, alpha
                // order.
                int byteCount = Math.Abs(dOld.Stride) * height;
                byte[] bufOld = new byte[byteCount];
                byte[] bufNew = new byte[byteCount];
                byte[] bufRes = new byte[byteCount];
                Marshal.Copy(dOld.Scan0, bufOld, 0, byteCount);
                Marshal.Copy(dNew.Scan0, bufNew, 0, byteCount);
                
                for (int i = 0; i < byteCount; i += 4)
                {
                    // 白に近くないピクセルを対象として検出
                    byte oldB = bufOld[i], oldG = bufOld[i + 1], oldR = bufOld[i + 2], oldA = bufOld[i + 3];
                    byte newB = bufNew[i], newG = bufNew[i + 1], newR = bufNew[i + 2], newA = bufNew[i + 3];
                    
                    // A pixel counts as ink when its RGB sum is under 700 of a possible 765, and
                    // alpha is ignored. For example, 240+230+220=690 is ink, while 250+240+230=720
                    // is background.
                    bool isTargetOld = (oldR + oldG + oldB) < 700;
                    bool isTargetNew = (newR + newG + newB) < 700;
                    
                    if (isTargetOld && isTargetNew)
                    {
                        // 変更なし -> 背景を少し暗くして表示
                        bufRes[i] = 220; bufRes[i + 1] = 220; bufRes[i + 2] = 220; bufRes[i + 3] = 255;
                        // ただし色が変化している場合は黄色でハイライトする
                        if (Math.Abs(oldR - newR) > 30 || Math.Abs(oldG - newG) > 30 || Math.Abs(oldB - newB) > 30)
                        {
                            // A difference above 30 in any one channel is enough. Only blue, green
                            // and red are overwritten, so alpha keeps the 255 set above.
                            bufRes[i] = 0; bufRes[i + 1] = 255; bufRes[i + 2] = 255;
                        }
                    }
                    else if (isTargetNew)
                    {
                        bufRes[i] = 0; bufRes[i + 1] = 0; bufRes[i + 2] = 255; bufRes[i + 3] = 255; // 追加部分は赤
                    }
                    else if (isTargetOld)
                    {
                        bufRes[i] = 255; bufRes[i + 1] = 255; bufRes[i + 2] = 0; bufRes[i + 3] = 255; // 削除部分はシアン
                    }
                    else
                    {
                        bufRes[i] = 255; bufRes[i + 1] = 255; bufRes[i + 2] = 255; bufRes[i + 3] = 0; // 背景は透明
                    }
                }
                Marshal.Copy(bufRes, 0, dRes.Scan0, byteCount);
                done = true;
            } finally {
                // This runs even if a lock or a copy throws, so no bitmap stays locked and an
                // unfinished result is disposed.
                if (dOld != null) bmpOld.UnlockBits(dOld);
                if (dNew != null) bmpNew.UnlockBits(dNew);
                if (dRes != null) res.UnlockBits(dRes);
                if (!done) res.Dispose();
            }
            // The caller owns the returned bitmap and is responsible for disposing it.
            return res;
        }
    }
}
