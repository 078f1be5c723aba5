/*
 * Generates short random character codes and draws text as a jittered image. RandomChar picks four
 * entries from a comma-separated alphabet using a cryptographic random generator. CreateCode
 * renders whatever text it is given onto a small bitmap, with random font, size, style, color and
 * offset for each character.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Simple.Drawing
{
    public class ValidateCode
    {
        #region 属性
        private string _charCollection = "2,3,4,5,6,7,8,9,a,b,c,d,e,f,g,h,j,k,m,n,p,q,r,s,t,u,v,w,x,y,z,A,B,C,D,E,F,G,H,J,K,L,M,N,P,Q,R,S,T,U,V,W,X,Y,Z";

        /// <summary>
        /// 自定义字符
        /// </summary>
        public string CharCollection
        {
            get { return _charCollection; }
            set { _charCollection = value; }
        }

        #endregion

        #region CreateCode(生成验证码) 方法
        /// <summary>
        /// 生成验证码
        /// </summary>
        /// <returns>Bitmap对象</returns>
        public Bitmap CreateCode(string text)
        {
            // Fixed 90x32 canvas; the caller owns the returned Bitmap and must dispose it.
            System.Drawing.Bitmap map = new Bitmap(90, 32);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(map))
            {
                Random r = new Random();
                g.Clear(Color.WhiteSmoke);
                string[] fonts = 
            { 
            "Arial Black", 
            "Impact"

            };
                Brush[] colors = 
            { 
            Brushes.YellowGreen,
            Brushes.OrangeRed,
            Brushes.DarkGreen   
            };

                using (System.Drawing.StringFormat sf = new StringFormat())
                {
                    for (int i = 0; i < text.Length; i++)
                    {
                        // Next's upper bound is exclusive: the font index is 0 or 1 and the size
                        // 14 to 19, and Next(-3,3) gives -3 to 2, so italic comes up on 1 or 2,
                        // two chances in six.
                        using (Font f = new System.Drawing.Font(fonts[r.Next(0, 2)], r.Next(14, 20), (r.Next(-3, 3) > 0) ? FontStyle.Italic : FontStyle.Regular))
                        {
                            sf.Alignment = StringAlignment.Near;
                            sf.LineAlignment = StringAlignment.Center;
                            sf.FormatFlags = StringFormatFlags.NoWrap; //禁止 自动换行
                            // The spacing factor is redrawn for every character, so x =
                            // i*(16..19)+5; for i=3 and 17 it is 56. Four characters end by about
                            // x=62 plus glyph width, inside the 90-pixel width, while longer text
                            // can run past the edge. The y offset is 3 to 6.
                            g.DrawString(text[i].ToString(), f, colors[r.Next(0, 3)], new RectangleF(i * r.Next(16, 20) + 5, r.Next(3, 7), 50, 26), sf);
                        }
                    }
                }
            }

            return map;
        }
        #endregion

        #region RandomChar(随机生成字符) 方法
        /// <summary>
        /// 随机生成字符
        /// </summary>
        /// <returns>string类型字符</returns>
        public string RandomChar()
        {
            string[] arychar = _charCollection.Split(',');
            string identifcode = "";
            using (RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                // Runs for i = 1 to 4, so exactly four entries are drawn.
                for (int i = 1; i < 5; i++)
                {
                    rnd.GetBytes(buffer);
                    // Four random bytes form an unsigned integer, reduced modulo the entry count
                    // to an index from 0 to length-1.
                    int rndnum = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)arychar.Length);
                    identifcode = identifcode + arychar[rndnum];
                }
            }
            return identifcode;
        }
        #endregion

        #region TwistImage(扭曲图像) 方法
        /// <summary>
        /// 扭曲图像
        /// </summary>
        /// <param name="srcBmp">Bitmap</param>
        /// <param name="bXDir">x轴，y轴方向</param>
        /// <param name="dMultValue">波形的幅度倍数</param>
        /// <param name="dPhase">波形的滤波</param>
        /// <returns>Bitmap</returns>
        private Bitmap TwistImage(Bitmap srcBmp, bool bXDir, double dMultValue, double dPhase)
        {
            double PI = 6.28;

            Bitmap destBmp = new Bitmap(srcBmp.Width, srcBmp.Height);
            using (System.Drawing.Graphics graph = System.Drawing.Graphics.FromImage(destBmp))
            {
                graph.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.WhiteSmoke), 0, 0, destBmp.Width, destBmp.Height); //清除画布,背景设置为白色

                double dBaseAxisLen = bXDir ? (double)destBmp.Height : (double)destBmp.Width;

                for (int i = 1; i < destBmp.Width - 1; i++)
                {
                    for (int j = 1; j < destBmp.Height - 1; j++)
                    {
                        double dx = 0;
                        dx = bXDir ? PI * j / dBaseAxisLen : PI * i / dBaseAxisLen;
                        dx += dPhase;
                        double dy = Math.Sin(dx);

                        // 取得当前点的颜色  
                        int nOldX = 0, nOldY = 0;
                        nOldX = bXDir ? i + (int)(dy * dMultValue) : i;
                        nOldY = bXDir ? j : j + (int)(dy * dMultValue);

                        System.Drawing.Color color = srcBmp.GetPixel(i, j);
                        if (nOldX >= 0 && nOldX < destBmp.Width
                         && nOldY >= 0 && nOldY < destBmp.Height)
                        {
                            destBmp.SetPixel(nOldX, nOldY, color);
                        }
                    }
                }

            }


            return destBmp;
        }
        #endregion
    }
}
