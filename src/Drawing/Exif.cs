/*
 * Reads the property items stored in an image file through System.Drawing and turns the tags it
 * recognises into display strings held in string properties. The constructor runs the whole
 * pipeline. GetExifProperties opens the file read-only and returns the image's PropertyItem array,
 * and buildDB decodes each item's raw bytes by its type code and id, then stores the text in the
 * field for that id. Last, the constructor records the file length in kilobytes. The little-endian
 * byte helpers and the nested Rational class do the number decoding for buildDB, and once
 * construction ends the properties are plain storage.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Simple.Drawing
{
    /// <summary>
    /// Values are text ready for display, with labels or units already attached (for example
    /// "ISO100", "F/4", "1/125s"), so callers that need numbers must parse them back.
    /// </summary>
    public class Exif
    {
        /// <summary>
        /// Each field stays null until buildDB meets its id, so callers must expect null for tags
        /// the file does not carry.
        /// </summary>
        private string m_Make;
        private string m_Model;
        /// <summary>
        /// Holds text such as "1/64s" derived from the APEX value, not the stored rational.
        /// </summary>
        private string m_ShutterSpeed;//EXif.37377
        private string m_ISOSpeed;
        private string m_ExposureProgram;//EXif.34850
        private string m_ExposureTime;
        private string m_ExposureBias;//EXif.37380
        private string m_MeteringMode;//EXif.37383
        private string m_MaxAperture;//EXif.37381
        private string m_Aperture;//EXif.37378
        private string m_FNumber;
        private string m_FocalLength;
        private string m_SubjectDistance;
        private string m_LightSource; //EXif.37384
        private string m_Flash; 
        private string m_FlashPixVersion; 
        private string m_Brightness; 
        private string m_SensingMethod; //EXif.41495
        private string m_RelatedImageFileFormat; 
        private string m_RelatedImageWidth; 
        private string m_RelatedImageHeight; 
        private string m_ExifImageWidth; 
        private string m_ExifImageHeight; 
        private string m_Software; 
        private string m_DateTimeOriginal; 
        private string m_DateTimeDigitized; 
        private string m_DateTime; 
        /// <summary>
        /// Set by the constructor from the file length, not from any tag.
        /// </summary>
        private string m_FileSize; 
        private string m_ExifVersion; //EXif.36864
        private string m_ComponentsConfiguration; //EXif.37121
        private string m_CompressedBitsPerPixel; //EXif.37122
        private string m_ColorSpace; //EXif.40961
        private string m_ResolutionUnit; //EXif.296
        private string m_ResolutionX; //EXif.282
        private string m_ResolutionY; //EXif.283
        private string m_RelatedSoundFile; 

        private string m_ExifInteroperabilityOffset; //EXif.40965

        private string m_FocalPlaneResolutionX; //EXif.41486
        private string m_FocalPlaneResolutionY; //EXif.41487
        private string m_FocalPlaneResolutionUnit; //EXif.41488
        private string m_FileSource; //EXif.41728
        private string m_SceneType; //EXif.41729
        private string m_CFAPattern; //EXif.41730

        private string m_ImageWidth; //EXif.256
        private string m_ImageHeight; //EXif.257
        private string m_BitsPerSample; //EXif.258
        private string m_Compression; //EXif.259
        private string m_PhotometricInterpretation; //EXif.262
        private string m_PlanarConfiguration; //EXif.284
        private string m_WhiteBalance;

        /// <summary>
        /// Any exception from FileStream or Image.FromStream for a missing or non-image file
        /// escapes before a field is set. FileSize uses integer division, so 1500 bytes gives "1
        /// KB" and anything under 1024 bytes gives "0 KB".
        /// </summary>
        public Exif(string file)
        {
            buildDB(GetExifProperties(file));
            System.IO.FileInfo fInfo = new System.IO.FileInfo(file);
            FileSize = (fInfo.Length / 1024).ToString() + " KB";
        }

        #region private method
        /// <summary>
        /// Loads the image with embedded colour management on and image-data validation off. The
        /// property array is taken before the using blocks dispose the image and the stream, and
        /// buildDB reads it after that.
        /// </summary>
        private PropertyItem[] GetExifProperties(string fileName)
        {
            using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (System.Drawing.Image img = Image.FromStream(fs, true, false))
                    return img.PropertyItems;
            }
        }
        /// <summary>
        /// Writes the value bytes to the console as ASCII text with every backslash removed; ASCII
        /// decoding turns bytes above 127 into question marks. It returns nothing and sets no
        /// field.
        /// </summary>
        private void TEST(Byte[] bs)
        {
            int i = 0;
            for (; i < 20; i++)
            {
            }

            Console.WriteLine(System.Text.Encoding.ASCII.GetString(bs).Replace("\\", ""));

        }

        /// <summary>
        /// Walks the items in array order. It first builds sValue by p.Type (1 byte, 2 ASCII, 3
        /// unsigned short, 4 and 9 32-bit integer, 5 and 10 rational, 7 undefined bytes), refines
        /// it by p.Id, then trims it and routes it to a field by p.Id. Any other type code leaves
        /// sValue empty, and an id with no case in the second switch is decoded and then dropped.
        /// </summary>
        private void buildDB(PropertyItem[] parr)
        {
            foreach (PropertyItem p in parr)
            {
                // Items with this id are also written to the console through TEST, and processing
                // then continues as for any other item.
                if (p.Id == 0x927c) TEST(p.Value);
                
                // Starts empty, so an item with an unhandled type code still yields a string that
                // Trim and the routing switch can use.
                string sValue = string.Empty;
                // These three checks only write to the console: the first value byte for two ids
                // and the hyphen-separated hex of all bytes (such as "01-AB-FF") for the third.
                // sValue is untouched.
                if (p.Id == 0xA403) System.Console.WriteLine(p.Value[0]);
                if (p.Id == 41990) System.Console.WriteLine(p.Value[0]);
                if (p.Id == 42033) System.Console.WriteLine(BitConverter.ToString(p.Value, 0));
                #region value transforms
                if (p.Type == 1)
                {
                    // Only the first byte is shown, so a BYTE value of {2, 2, 0, 0} becomes "2".
                    sValue = p.Value[0].ToString();
                }
                else if (p.Type == 2)
                {
                    // The decoded text keeps its terminating NUL. The final Trim does not remove
                    // NUL, which is why the Make, Model and date cases strip it themselves.
                    sValue = System.Text.Encoding.ASCII.GetString(p.Value);
                }
                else if (p.Type == 3)//ushort
                {
                    // convertToInt16U returns 0 unless the value is exactly two bytes. A SHORT
                    // item holding three values (six bytes) therefore decodes as 0 in every branch
                    // here.
                    switch (p.Id)
                    {
                        case 34855:
                            // Little-endian bytes {0x64, 0x00} give 100, so the text is "ISO100".
                            sValue = "ISO" + convertToInt16U(p.Value).ToString();
                            break;
                        case 41495://enum
                            // Unlisted codes, 6 among them, fall to " Reserved", and Trim later
                            // removes the leading space.
                            switch (convertToInt16U(p.Value))
                            {
                                case 1:
                                    sValue = "Not defined";
                                    break;
                                case 2:
                                    sValue = "One-chip color area sensor";
                                    break;
                                case 3:
                                    sValue = "Two-chip color area sensor";
                                    break;
                                case 4:
                                    sValue = "Three-chip color area sensor";
                                    break;
                                case 5:
                                    sValue = "Color sequential area sensor";
                                    break;
                                case 7:
                                    sValue = "Trilinear sensor";
                                    break;
                                case 8:
                                    sValue = "Color sequential linear sensor";
                                    break;
                                default:
                                    sValue = " Reserved";
                                    break;
                            }
                            break;
                        case 34850://enum
                            switch (convertToInt16U(p.Value))
                            {
                                case 0:
                                    sValue = "Not defined";
                                    break;
                                case 1:
                                    sValue = "Manual";
                                    break;
                                case 2:
                                    sValue = "Normal program";
                                    break;
                                case 3:
                                    sValue = "Aperture priority";
                                    break;
                                case 4:
                                    sValue = "Shutter priority";
                                    break;
                                case 5:
                                    sValue = "Creative program (biased toward depth of field)";
                                    break;
                                case 6:
                                    sValue = "Action program (biased toward fast shutter speed)";
                                    break;
                                case 7:
                                    sValue = "Portrait mode (for closeup photos with the background out of focus)";
                                    break;
                                case 8:
                                    sValue = "Landscape mode (for landscape photos with the background in focus)";
                                    break;
                                default:
                                    sValue = "Reserved";
                                    break;
                            }
                            break;
                        case 37383://enum
                            switch (convertToInt16U(p.Value))
                            {
                                case 0:
                                    sValue = "unknown";
                                    break;
                                case 1:
                                    sValue = "Average";
                                    break;
                                case 2:
                                    sValue = "CenterWeightedAverage";
                                    break;
                                case 3:
                                    sValue = "Spot";
                                    break;
                                case 4:
                                    sValue = "Multi-Spot";
                                    break;
                                case 5:
                                    sValue = "Multi-segment";
                                    break;
                                case 6:
                                    sValue = "Partial";
                                    break;
                                case 255:
                                    sValue = "Other";
                                    break;
                                default:
                                    sValue = "Reserved";
                                    break;
                            }
                            break;
                        case 37384://enum 
                            switch (convertToInt16U(p.Value))
                            {
                                case 0:
                                    sValue = "unknown";
                                    break;
                                case 1:
                                    sValue = "Daylight";
                                    break;
                                case 2:
                                    sValue = "Fluorescent";
                                    break;
                                case 3:
                                    sValue = "Tungsten";
                                    break;
                                case 17:
                                    sValue = "Standard light A";
                                    break;
                                case 18:
                                    sValue = "Standard light B";
                                    break;
                                case 19:
                                    sValue = "Standard light C";
                                    break;
                                case 20:
                                    sValue = "D55";
                                    break;
                                case 21:
                                    sValue = "D65";
                                    break;
                                case 22:
                                    sValue = "D75";
                                    break;
                                case 255:
                                    sValue = "Other";
                                    break;
                                default:
                                    sValue = "Reserved";
                                    break;
                            }
                            break;
                        case 37385://enum
                            // Only codes 0, 1, 5 and 7 get a label; any other flash code, such as
                            // 9 or 16, becomes "Reserved".
                            switch (convertToInt16U(p.Value))
                            {
                                case 0:
                                    sValue = "Flash did not fire";
                                    break;
                                case 1:
                                    sValue = "Flash fired";
                                    break;
                                case 5:
                                    sValue = "Strobe return light not detected";
                                    break;
                                case 7:
                                    sValue = "Strobe return light detected";
                                    break;
                                default:
                                    sValue = "Reserved";
                                    break;
                            }
                            break;
                        case 296://enum
                            // An unrecognised unit code gets the same label as code 2, so it
                            // cannot be told apart from an explicit inches value.
                            switch (convertToInt16U(p.Value))
                            {
                                case 1:
                                    sValue = "No-Unit";
                                    break;
                                case 2:
                                    sValue = "Pixels/Inch";
                                    break;
                                case 3:
                                    sValue = "Pixels/CM";
                                    break;
                                default:
                                    sValue = "Pixels/Inch";
                                    break;
                            }
                            break;
                        case 40961:
                            // Any code other than 1 shows as "Uncalibrated".
                            if (convertToInt16U(p.Value) == 1) sValue = "sRGB";
                            else sValue = "Uncalibrated";
                            break;
                        default:
                            // Other SHORT ids become their plain decimal number, e.g. {0x80, 0x02}
                            // gives "640".
                            sValue = convertToInt16U(p.Value).ToString();
                            break;
                    }
                }
                else if (p.Type == 7)
                {
                    // Type 7 is undefined bytes. The version cases read their ASCII digits ("0220" is
                    // Ver.2.2); the others look only at the first byte.
                    switch (p.Id)
                    {
                        case 41728://enum
                            // Only the first byte decides: 3 gives "DSC" and anything else gives
                            // "reserved".
                            if (p.Value[0] == 3) sValue = "DSC";
                            else sValue = "reserved";
                            break;
                        case 41729://enum
                            if (p.Value[0] == 1) sValue = "A directly photographed image";
                            else sValue = "Not a directly photographed image";
                            break;
                        case 36864:
                            if (p.Value[0] == 48) sValue = "Ver." + (char)p.Value[1] + "." + (char)p.Value[2];
                            else sValue = "undefined";
                            break;
                        case 40960:
                            if (p.Value[0] == 48) sValue = "Ver." + (char)p.Value[1] + "." + (char)p.Value[2];
                            else sValue = "undefined";
                            break;
                        default:
                            // Other undefined-type ids show only their first byte, so {1, 2, 3, 0}
                            // becomes "1".
                            if (p.Value != null) sValue = p.Value[0].ToString();
                            else sValue = "undefined";
                            break;
                    }
                }
                else if (p.Type == 9 || p.Type == 4)//UINT32 or int32
                {
                    // Signed and unsigned 32-bit items both go through the signed helper. An
                    // unsigned value of 0x80000000 or more prints as a negative number, and a
                    // value that is not exactly four bytes prints "0".
                    sValue = convertToInt32(p.Value).ToString();
                }
                else if (p.Type == 10 || p.Type == 5)//signed or unsigned rational
                {
                    // A rational is two 32-bit integers, numerator first, and the value is split
                    // into two halves. convertToInt32 needs exactly four bytes, so only an 8-byte
                    // value (count 1) decodes. For a 16-byte value each half is 8 bytes and the
                    // fraction becomes 0/0.
                    byte[] nArr = new Byte[p.Len / 2];
                    byte[] dArr = new Byte[p.Len / 2];
                    Array.Copy(p.Value, 0, nArr, 0, p.Len / 2);
                    Array.Copy(p.Value, p.Len / 2, dArr, 0, p.Len / 2);
                    int iNumerator = convertToInt32(nArr);
                    int iDenominator = convertToInt32(dArr);
                    // The Rational constructor reduces the fraction by its greatest common
                    // divisor, so 10/1250 is stored as 1/125.
                    Rational rational = new Rational(iNumerator, iDenominator);
                    switch (p.Id)
                    {
                        //                        formula                  Pow function
                        // ShutterSpeedValue    = –log2(ExposureTime)      ⇒ ShutterSpeedValue = APEX value
                        case 37377:
                            sValue = "1/" + Math.Round(Math.Pow(2.0, rational.ToDouble())) + "s";
                            break;
                        case 37378:
                            // The square root of 2 is raised to the value and rounded to one
                            // decimal. 4/1 gives 4 and "F/4"; 5/1 gives 5.657, shown as "F/5.7".
                            sValue = "F/" + Math.Round(Math.Pow(Math.Sqrt(2.0), rational.ToDouble()), 1);
                            break;
                        case 37379:
                            sValue = Math.Round(rational.ToDouble(), 4).ToString();
                            break;
                        case 37386:
                            // The plain ratio: 350/10 reduces to 35/1 and becomes "35mm".
                            sValue = rational.ToDouble() + "mm";
                            break;
                        case 33437:
                            // The ratio is shown directly, with no APEX conversion: 28/10 becomes
                            // "F/2.8".
                            sValue = "F/" + rational.ToDouble();
                            break;
                        // ApertureValue    = 2log2(FNumber)    ⇒ ApertureValue = APEX value
                        case 37381:
                            // Same power of the square root of 2 as the aperture case: 3/1 gives
                            // 2.83, shown as "F/2.8".
                            sValue = "F/" + Math.Round(Math.Pow(Math.Sqrt(2.0), rational.ToDouble()), 1);
                            break;
                        default:
                            // Other rationals keep their reduced fraction form, e.g. an exposure
                            // time of 10/1250 becomes "1/125". A fraction with a zero part is left
                            // unreduced, so 0/0 stays "0/0".
                            sValue = rational.ToString("/");
                            break;
                    }
                }


                // Trim removes spaces, including the leading one of " Reserved", but leaves NUL
                // characters.
                sValue = sValue.Trim();
                #endregion

                #region update data
                // Routes the text to its field. An id seen twice overwrites the earlier value, and
                // ids without a case are discarded.
                switch (p.Id)
                {
                    case 33434:
                        // Unlike the other cases, this one goes through the property setter and
                        // appends the unit, so "1/125" becomes "1/125s". An empty sValue still
                        // gets the "s".
                        ExposureTime = sValue + "s";
                        break;
                    case 37377:
                        m_ShutterSpeed = sValue;
                        break;
                    case 37378:
                        m_Aperture = sValue;
                        break;
                    case 34855:
                        m_ISOSpeed = sValue;
                        break;
                    case 34850:
                        m_ExposureProgram = sValue;
                        break;
                    case 37379:
                        m_Brightness = sValue;
                        break;
                    case 37380:
                        // Fraction text plus the unit, e.g. "1/3EV".
                        m_ExposureBias = sValue + "EV";
                        break;
                    case 37381:
                        m_MaxAperture = sValue;
                        break;
                    case 37382:
                        m_SubjectDistance = sValue;
                        break;
                    case 37383:
                        m_MeteringMode = sValue;
                        break;
                    case 37384:
                        m_LightSource = sValue;
                        break;
                    case 37385:
                        m_Flash = sValue;
                        break;
                    case 37386:
                        m_FocalLength = sValue;
                        break;
                    case 33437:
                        m_FNumber = sValue;
                        break;
                    case 36864:
                        m_ExifVersion = sValue;
                        break;
                    case 36867:
                        try
                        {
                            // Drops NUL characters, splits date from time at the space, and swaps
                            // only the date's colons for hyphens, so "YYYY:MM:DD hh:mm:ss" becomes
                            // "YYYY-MM-DD hh:mm:ss". With no space present, sArr[1] throws and the
                            // catch keeps the trimmed raw text instead.
                            string[] sArr = sValue.Replace("\x00", "").Split(new char[] { ' ' });
                            m_DateTimeOriginal = sArr[0].Replace(":", "-") + " " + sArr[1];
                        }
                        catch
                        {
                            m_DateTimeOriginal = sValue;
                        }
                        break;
                    case 36868:
                        try
                        {
                            // Same reformatting as the original-time case, with the same fallback
                            // to the raw text.
                            string[] oArr = sValue.Replace("\x00", "").Split(new char[] { ' ' });
                            m_DateTimeDigitized = oArr[0].Replace(":", "-") + " " + oArr[1];
                        }
                        catch
                        {
                            m_DateTimeDigitized = sValue;
                        }
                        break;
                    case 37121:
                        m_ComponentsConfiguration = sValue;
                        break;
                    case 37122:
                        m_CompressedBitsPerPixel = sValue;
                        break;
                    case 40960:
                        m_FlashPixVersion = sValue;
                        break;
                    case 40961:
                        m_ColorSpace = sValue;
                        break;
                    case 40962:
                        m_ExifImageWidth = sValue;
                        break;
                    case 40963:
                        m_ExifImageHeight = sValue;
                        break;
                    case 40964:
                        m_RelatedSoundFile = sValue;
                        break;
                    case 40965:
                        m_ExifInteroperabilityOffset = sValue;
                        break;

                    case 41486:
                        m_FocalPlaneResolutionX = sValue;
                        break;
                    case 41487:
                        m_FocalPlaneResolutionY = sValue;
                        break;
                    case 41488:
                        m_FocalPlaneResolutionUnit = sValue;
                        break;
                    case 41495:
                        m_SensingMethod = sValue;
                        break;
                    case 41728:
                        m_FileSource = sValue;
                        break;
                    case 41729:
                        m_SceneType = sValue;
                        break;
                    case 41730:
                        m_CFAPattern = sValue;
                        break;

                    case 256:
                        m_ImageWidth = sValue;
                        break;
                    case 257:
                        m_ImageHeight = sValue;
                        break;
                    case 258:
                        m_BitsPerSample = sValue;
                        break;
                    case 259:
                        m_Compression = sValue;
                        break;
                    case 262:
                        m_PhotometricInterpretation = sValue;
                        break;

                    case 271:
                        // Cuts the final character, which is the ASCII terminator that Trim left
                        // in place.
                        m_Make = sValue.Substring(0, sValue.Length - 1);
                        break;
                    case 272:
                        m_Model = sValue.Substring(0, sValue.Length - 1);
                        break;
                    case 305:
                        m_Software = sValue;
                        break;
                    case 4096:
                        m_RelatedImageFileFormat = sValue;
                        break;
                    case 4097:
                        m_RelatedImageWidth = sValue;
                        break;
                    case 4098:
                        m_RelatedImageHeight = sValue;
                        break;
                    case 306:
                        try
                        {
                            // Same date reformatting and fallback as the original and digitized
                            // times.
                            string[] sArr = sValue.Replace("\x00", "").Split(new char[] { ' ' });
                            m_DateTime = sArr[0].Replace(":", "-") + " " + sArr[1];
                        }
                        catch
                        {
                            m_DateTime = sValue;
                        }
                        break;
                    case 282:
                        m_ResolutionX = sValue;
                        break;
                    case 283:
                        m_ResolutionY = sValue;
                        break;
                    case 284:
                        m_PlanarConfiguration = sValue;
                        break;
                    case 296:
                        // Stores the label from the SHORT enum decoding, such as "Pixels/Inch",
                        // not the numeric code.
                        m_ResolutionUnit = sValue;
                        break;
                }
                #endregion

            }

        }

        /// <summary>
        /// 转换字节数组为 int（32 bits）
        /// </summary>
        private int convertToInt32(byte[] arr)
        {
            // Returns 0 for any length other than four, so a zero value and a wrong-length value
            // look the same to callers.
            if (arr.Length != 4) return 0;
            // Little-endian: {0x10, 0x27, 0x00, 0x00} gives 0x2710 = 10000. A top byte of 0x80 or
            // more yields a negative int.
            return ((arr[3] << 24 | (arr[2] << 16) | (arr[1] << 8) | arr[0]));
        }

        /// <summary>
        /// 转换字节数组为 short int（16 bits）
        /// </summary>
        private int convertToInt16(byte[] arr)
        {
            // Also little-endian: {0x64, 0x00} gives 100; any other length gives 0.
            if (arr.Length != 2) return 0;
            return (arr[1] << 8 | arr[0]);
        }

        /// <summary>
        /// 转换字节数组为 unsigned int（32 bits）
        /// </summary>
        private uint convertToInt32U(byte[] arr)
        {
            if (arr.Length != 4) return 0;
            // If the top byte is 0x80 or more, the shifted result is a negative int and
            // Convert.ToUInt32 throws OverflowException.
            return (Convert.ToUInt32(arr[3] << 24 | (arr[2] << 16) | (arr[1] << 8) | arr[0]));
        }

        /// <summary>
        /// 转换字节数组为 unsigned short int（16 bits）
        /// </summary>
        private uint convertToInt16U(byte[] arr)
        {
            // The 16-bit combination is at most 65535, so the conversion to UInt16 cannot
            // overflow; {0xFF, 0xFF} gives 65535.
            if (arr.Length != 2) return 0;
            return (Convert.ToUInt16(arr[1] << 8 | arr[0]));
        }

        /// <summary>
        /// Holds a fraction reduced when it is built; buildDB uses it to turn rational items into a
        /// double or into fraction text.
        /// </summary>
        private class Rational
        {
            private int n;//numerator for signed rational
            private int d;//denominator for signed rational
            public Rational(int n, int d)
            {
                this.n = n;
                this.d = d;
                // Reducing here means ToString prints lowest terms: 3/6 prints as "1/2".
                simplify(ref this.n, ref this.d);
            }
            /// <summary>
            /// overload constructor 
            /// </summary>
            public Rational(uint n, uint d)
            {
                // Convert.ToInt32 throws OverflowException for a uint above int.MaxValue.
                this.n = Convert.ToInt32(n);
                this.d = Convert.ToInt32(d);
                simplify(ref this.n, ref this.d);
            }

            public Rational()
            {
                n = d = 0;
            }

            public string ToString(string sp)
            {
                // A null separator falls back to "/", so 1/125 prints "1/125" either way.
                if (sp == null) sp = "/";
                return n.ToString() + sp + d.ToString();
            }

            public double ToDouble()
            {
                // A zero denominator yields 0 instead of dividing. Other results are rounded to
                // three places, so 1/3 gives 0.333.
                if (d == 0) return 0;
                return Math.Round(Convert.ToDouble(n) / Convert.ToDouble(d), 3);
            }


            /// <summary>
            /// Simplify a fraction. Ex 3/6 to 1/2
            /// </summary>
            /// <returns>reduced fraction</returns>
            private void simplify(ref int a, ref int b)
            {
                // Skips reduction when either part is zero, so 0/5 stays "0/5" and 7/0 stays
                // "7/0".
                if (a == 0 || b == 0) return;
                // The divisor takes the sign produced by the % operator, so mixed signs can move
                // the minus sign: -2/6 gets divisor -2 and becomes 1/-3, while 3/6 gets 3 and
                // becomes 1/2.
                int e = euclid(a, b);
                a = a / e;
                b = b / e;
            }

            /// <summary>
            /// find the common base of a,b by euclid algorithm
            /// </summary>
            /// <returns>base</returns>
            private int euclid(int a, int b)
            {
                // Recursive greatest common divisor: euclid(10, 1250) calls euclid(1250, 10),
                // which calls euclid(10, 0) and returns 10.
                if (b == 0) return a;
                else return euclid(b, a % b);
            }
        }
        #endregion

        #region attribute

        /// <summary>
        /// EXif.271
        /// </summary>
        public string Make
        {
            // buildDB fills this from ASCII text with its final character removed.
            get { return m_Make; }
            set { m_Make = value; }
        }
        /// <summary>
        /// EXif.272
        /// </summary>
        public string Model
        {
            // Filled the same way as Make, with the terminator cut off.
            get { return m_Model; }
            set { m_Model = value; }
        }
        /// <summary>
        /// EXif.37377
        /// </summary>
        public string ShutterSpeed
        {
            // Derived text such as "1/64s", not the APEX rational itself.
            get { return m_ShutterSpeed; }
            set { m_ShutterSpeed = value; }
        }
        /// <summary>
        /// EXif.34855
        /// </summary>
        public string ISOSpeed
        {
            get { return m_ISOSpeed; }
            set { m_ISOSpeed = value; }
        }
        /// <summary>
        /// EXif.34850
        /// </summary>
        public string ExposureProgram
        {
            get { return m_ExposureProgram; }
            set { m_ExposureProgram = value; }
        }
        /// <summary>
        /// EXif.33434
        /// </summary>
        public string ExposureTime
        {
            // buildDB sets this through the setter, with "s" appended to the decoded text.
            get { return m_ExposureTime; }
            set { m_ExposureTime = value; }
        }
        /// <summary>
        /// EXif.37380
        /// </summary>
        public string ExposureBias
        {
            // Fraction text with "EV" appended by buildDB.
            get { return m_ExposureBias; }
            set { m_ExposureBias = value; }
        }
        /// <summary>
        /// EXif.37383
        /// </summary>
        public string MeteringMode
        {
            get { return m_MeteringMode; }
            set { m_MeteringMode = value; }
        }
        /// <summary>
        /// EXif.37381
        /// </summary>
        public string MaxAperture
        {
            get { return m_MaxAperture; }
            set { m_MaxAperture = value; }
        }
        /// <summary>
        /// EXif.37378
        /// </summary>
        public string Aperture
        {
            get { return m_Aperture; }
            set { m_Aperture = value; }
        }
        /// <summary>
        /// EXif.33437
        /// </summary>
        public string FNumber
        {
            // The ratio in decimal form with an "F/" prefix, e.g. "F/2.8".
            get { return m_FNumber; }
            set { m_FNumber = value; }
        }
        /// <summary>
        /// EXif.37386
        /// </summary>
        public string FocalLength
        {
            // Decimal ratio with "mm" appended, e.g. "35mm".
            get { return m_FocalLength; }
            set { m_FocalLength = value; }
        }
        /// <summary>
        /// EXif.37382
        /// </summary>
        public string SubjectDistance
        {
            get { return m_SubjectDistance; }
            set { m_SubjectDistance = value; }
        }
        /// <summary>
        /// EXif.37384
        /// </summary>
        public string LightSource
        {
            get { return m_LightSource; }
            set { m_LightSource = value; }
        }
        /// <summary>
        /// EXif.37385
        /// </summary>
        public string Flash
        {
            get { return m_Flash; }
            set { m_Flash = value; }
        }
        /// <summary>
        /// EXif.40960
        /// </summary>
        public string FlashPixVersion
        {
            get { return m_FlashPixVersion; }
            set { m_FlashPixVersion = value; }
        }
        /// <summary>
        /// EXif.37379
        /// </summary>
        public string Brightness
        {
            get { return m_Brightness; }
            set { m_Brightness = value; }
        }
        /// <summary>
        /// EXif.41495
        /// </summary>
        public string SensingMethod
        {
            get { return m_SensingMethod; }
            set { m_SensingMethod = value; }
        }
        /// <summary>
        /// EXif.4096
        /// </summary>
        public string RelatedImageFileFormat
        {
            get { return m_RelatedImageFileFormat; }
            set { m_RelatedImageFileFormat = value; }
        }
        /// <summary>
        /// EXif.4097
        /// </summary>
        public string RelatedImageWidth
        {
            get { return m_RelatedImageWidth; }
            set { m_RelatedImageWidth = value; }
        }
        /// <summary>
        /// EXif.4098
        /// </summary>
        public string RelatedImageHeight
        {
            get { return m_RelatedImageHeight; }
            set { m_RelatedImageHeight = value; }
        }
        /// <summary>
        /// EXif.40962
        /// </summary>
        public string ExifImageWidth
        {
            get { return m_ExifImageWidth; }
            set { m_ExifImageWidth = value; }
        }
        /// <summary>
        /// EXif.40963
        /// </summary>
        public string ExifImageHeight
        {
            get { return m_ExifImageHeight; }
            set { m_ExifImageHeight = value; }
        }
        /// <summary>
        /// EXif.305
        /// </summary>
        public string Software
        {
            get { return m_Software; }
            set { m_Software = value; }
        }
        /// <summary>
        /// EXif.36867
        /// </summary>
        public string DateTimeOriginal
        {
            // The date part uses hyphens after buildDB, or holds the raw text when no space
            // separates date and time.
            get { return m_DateTimeOriginal; }
            set { m_DateTimeOriginal = value; }
        }
        /// <summary>
        /// EXif.36868
        /// </summary>
        public string DateTimeDigitized
        {
            get { return m_DateTimeDigitized; }
            set { m_DateTimeDigitized = value; }
        }
        /// <summary>
        /// EXif.306
        /// </summary>
        public string DateTime
        {
            // Reformatted the same way as DateTimeOriginal.
            get { return m_DateTime; }
            set { m_DateTime = value; }
        }
        /// <summary>
        /// EXif.file size
        /// </summary>
        public string FileSize
        {
            // Whole kilobytes from the constructor, e.g. "0 KB" for files under 1024 bytes.
            get { return m_FileSize; }
            set { m_FileSize = value; }
        }
        /// <summary>
        /// EXif.36864
        /// </summary>
        public string ExifVersion
        {
            // Text such as "Ver.2.2" when the first stored byte is the digit zero, otherwise
            // "undefined".
            get { return m_ExifVersion; }
            set { m_ExifVersion = value; }
        }
        /// <summary>
        /// EXif.37121
        /// </summary>
        public string ComponentsConfiguration
        {
            get { return m_ComponentsConfiguration; }
            set { m_ComponentsConfiguration = value; }
        }
        /// <summary>
        /// EXif.37122
        /// </summary>
        public string CompressedBitsPerPixel
        {
            get { return m_CompressedBitsPerPixel; }
            set { m_CompressedBitsPerPixel = value; }
        }
        /// <summary>
        /// EXif.40961
        /// </summary>
        public string ColorSpace
        {
            // For a SHORT item, buildDB stores "sRGB" for code 1 and "Uncalibrated" for any other
            // code.
            get { return m_ColorSpace; }
            set { m_ColorSpace = value; }
        }
        /// <summary>
        /// EXif.296
        /// </summary>
        public string ResolutionUnit
        {
            get { return m_ResolutionUnit; }
            set { m_ResolutionUnit = value; }
        }
        /// <summary>
        /// EXif.282
        /// </summary>
        public string ResolutionX
        {
            // Reduced fraction text such as "72/1", since resolution rationals use the default
            // case.
            get { return m_ResolutionX; }
            set { m_ResolutionX = value; }
        }
        /// <summary>
        /// EXif.283
        /// </summary>
        public string ResolutionY
        {
            get { return m_ResolutionY; }
            set { m_ResolutionY = value; }
        }
        /// <summary>
        /// EXif.40964
        /// </summary>
        public string RelatedSoundFile
        {
            get { return m_RelatedSoundFile; }
            set { m_RelatedSoundFile = value; }
        }
        /// <summary>
        /// EXif.40965
        /// </summary>
        public string ExifInteroperabilityOffset
        {
            get
            {
                // For a four-byte integer item, this holds its decimal text.
                return m_ExifInteroperabilityOffset;
            }
            set
            {
                m_ExifInteroperabilityOffset = value;
            }
        }

        /// <summary>
        /// EXif.41486
        /// </summary>
        public string FocalPlaneResolutionX
        {
            get { return m_FocalPlaneResolutionX; }
            set { m_FocalPlaneResolutionX = value; }
        }
        /// <summary>
        /// EXif.41487
        /// </summary>
        public string FocalPlaneResolutionY
        {
            get { return m_FocalPlaneResolutionY; }
            set { m_FocalPlaneResolutionY = value; }
        }
        /// <summary>
        /// EXif.41488
        /// </summary>
        public string FocalPlaneResolutionUnit
        {
            get { return m_FocalPlaneResolutionUnit; }
            set { m_FocalPlaneResolutionUnit = value; }
        }
        /// <summary>
        /// EXif.41728
        /// </summary>
        public string FileSource
        {
            // "DSC" or "reserved", decided by the first stored byte.
            get { return m_FileSource; }
            set { m_FileSource = value; }
        }
        /// <summary>
        /// EXif.41729
        /// </summary>
        public string SceneType
        {
            get { return m_SceneType; }
            set { m_SceneType = value; }
        }
        /// <summary>
        /// EXif.41730
        /// </summary>
        public string CFAPattern
        {
            get { return m_CFAPattern; }
            set { m_CFAPattern = value; }
        }
        /// <summary>
        /// EXif.256
        /// </summary>
        public string ImageWidth
        {
            // Decimal text whether the item is a single SHORT or a four-byte integer.
            get { return m_ImageWidth; }
            set { m_ImageWidth = value; }
        }
        /// <summary>
        /// EXif.257
        /// </summary>
        public string ImageHeight
        {
            get { return m_ImageHeight; }
            set { m_ImageHeight = value; }
        }
        /// <summary>
        /// EXif.258
        /// </summary>
        public string BitsPerSample
        {
            // Only a single two-byte SHORT decodes to its number; a value holding several shorts
            // gives "0".
            get { return m_BitsPerSample; }
            set { m_BitsPerSample = value; }
        }
        /// <summary>
        /// EXif.259
        /// </summary>
        public string Compression
        {
            get { return m_Compression; }
            set { m_Compression = value; }
        }
        /// <summary>
        /// EXif.262
        /// </summary>
        public string PhotometricInterpretation
        {
            get { return m_PhotometricInterpretation; }
            set { m_PhotometricInterpretation = value; }
        }
        /// <summary>
        /// EXif.284
        /// </summary>
        public string PlanarConfiguration
        {
            get { return m_PlanarConfiguration; }
            set { m_PlanarConfiguration = value; }
        }
        public string WhiteBalance
        {
            get { return m_WhiteBalance; }
            set { m_WhiteBalance = value; }
        }
        #endregion
    }
}
