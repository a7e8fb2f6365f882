/*
 * Reads job settings out of the leading bytes of a print file. Tagged fields such as *IP, *PQ,
 * *WL, *FN, *EF and *PC each give one value ending at the next ';' or ','. Escape sequences after
 * the *FF0; or *FF; terminator give the color mode, raster width, compression mode, raster height
 * and where raster data starts. Every lookup goes through WpsDll.ByteSearch, and a negative result
 * is treated as "not present", so the default stays in place. The constructor does all the parsing
 * in one pass, and BandByteWidth then derives the padded row size from the parsed width and bit
 * depth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WPS_DLL
{
    /// <summary> 
    /// ジョブをWPS.dllに渡すために、ファイル内から情報を抽出して格納
    /// </summary>
    public struct JobParameter
    {
        public string printQuality;
        public string wl;//波長
        public string pmStart;
        public string jobName;
        public string userName;
        public string modelID;
        /// <summary>
        /// Set to 1 when *IP is missing, and clamped to 1 when the digit read is above 2, so it is
        /// 1 or 2 whenever *IP parses.
        /// </summary>
        public int? bitPerPix;
        public int? dotFamily;
        public int? dotSize;
        public int? colorMode;
        public int? inColorMode;
        /// <summary>
        /// Single digit read just before the ';' of *DN, 1 when the tag is absent.
        /// </summary>
        public int direction;
        public Size orgFileImageSize;
        public int? compressMode;

        /// <summary>
        /// Text between "*EF" and the next ';', or null when the tag is absent.
        /// </summary>
        public string efParam;
        /// <summary>
        /// Header text from the second byte through the *FF terminator, with every
        /// *PQ&lt;digits&gt;; and *EF&lt;digits&gt;; command removed; null when no terminator is
        /// found.
        /// </summary>
        public string pmCommands;


        /// <summary>
        /// Offset just past the one control byte that leads the matched marker.
        /// </summary>
        private int pmcStart;
        /// <summary>
        /// Offset of the first byte after ESC*r0A, or -1 when that sequence is absent or parsing
        /// stopped early.
        /// </summary>
        private int startRasterData;
        public List<int> planeSelection;
        public List<int> layerSelection;
        public List<Point> layerOffset;
        /// <summary>
        /// Built from *PC as [count, layer 1, layer 2, layer 3]; stays empty when *PC is absent or
        /// has fewer than three fields.
        /// </summary>
        public List<int> printCount;



        /// <summary>
        /// Every field gets its default first, so any early return leaves a fully initialised
        /// struct. Each tag is searched from offset 0, while the escape sequences are searched from
        /// hardStart onward. A malformed digit makes int.Parse throw out of the constructor.
        /// </summary>
        public JobParameter(byte[] orgFileHeader)
        {
            printQuality = "";
            wl = "";//追加
            pmStart = null;
            jobName = null;
            userName = null;
            modelID = null;
            bitPerPix = 1;
            dotFamily = 1;
            dotSize = 1;
            colorMode = null;
            inColorMode = null;
            direction = 1;
            orgFileImageSize = new Size(0, 0);
            compressMode = 0;
            pmCommands = null;
            pmcStart = 0;
            startRasterData = -1;

            efParam = null;

            planeSelection = new List<int>();
            layerSelection = new List<int>();
            layerOffset = new List<Point>();
            printCount = new List<int>();


            // The two marker spellings are tried in turn. If neither is present, the constructor
            // returns with all defaults, so pmStart stays null and wl stays "".
            string str = @"" + (char)7 + "Sybelix_PM";
            int orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            if (orgStart < 0)
            {
                str = @"" + (char)7 + "PtMngCom";
                orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            }
            if (orgStart >= 0)
            {
                pmStart = str;
                pmcStart = orgStart + 1;
            }
            else
            {
                return;
            }

            //ビットパービット
            str = @"*IP";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            int orgEnd;
            // This while, like the similar loops below, runs at most once; it is used as a block
            // that can be left early with break.
            while (orgStart >= 0)
            {
                str = @",";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                // Takes the one ASCII byte after the first comma found at or after *IP. Example:
                // '4' gives dotSize 4 and bitPerPix 1, while '2' gives 2 for both.
                char sBitPerPix = Convert.ToChar(orgFileHeader[orgEnd + 1]);
                bitPerPix = int.Parse(sBitPerPix.ToString());
                dotSize = bitPerPix;
                if (bitPerPix > 2)
                {
                    bitPerPix = 1;
                }
                break;
            }
            if (orgStart < 0)
            {
                bitPerPix = 1;
            }

            //ドットファミリー
            str = @"*WF";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                // The digit just before the terminating ';'. For example "...3;" gives dotFamily
                // 3.
                char sDotFamily = Convert.ToChar(orgFileHeader[orgEnd - 1]);
                dotFamily = int.Parse(sDotFamily.ToString());
                break;
            }
            if (orgStart < 0)
            {
                dotFamily = 1;
            }

            Encoding enc = Encoding.ASCII;

            //モデルID
            str = @"*ID";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                // Skips the three-character tag. For example "*IDAB12;" gives "AB12", and an
                // immediate ';' gives an empty string.
                modelID = enc.GetString(orgFileHeader, orgStart + 3, orgEnd - orgStart - 3);
                break;
            }
            if (orgStart < 0)
            {
                modelID = "";
            }


            //プリントクオリティ
            str = @"*PQ";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                printQuality = enc.GetString(orgFileHeader, orgStart + 3, orgEnd - orgStart - 3);
                break;
            }
            if (orgStart < 0)
            {
                printQuality = "";
            }

            //波長の取り出し
            str = @"*WL";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                wl = enc.GetString(orgFileHeader, orgStart + 3, orgEnd - orgStart - 3);
                //　WLの値で分かれている命令分を処理
                //　カンマはハイフンで代用
                wl = wl.Replace(',', '-');
                break;
            }
            if (orgStart < 0)
            {
                wl = "0";
            }

            //エッジコントロールの判定 0=bidir, 1=Lto, 2RtoL, 3=UD
            str = @"*DN";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                char cDirection = Convert.ToChar(orgFileHeader[orgEnd - 1]);
                direction = int.Parse(cDirection.ToString());
                break;
            }
            if (orgStart < 0)
            {
                direction = 1;
            }


            str = @"*FN";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                // Unlike the other tags, the slice here starts at the tag itself, so fn[0] is
                // "*FN" plus the first field. Example: "*FN0,Job,User;" gives jobName "Job" and
                // userName "User". With only two fields, userName stays null.
                string strFN = enc.GetString(orgFileHeader, orgStart, orgEnd - orgStart);
                string[] fn = strFN.Split(',');
                if (fn.Length > 1)
                {
                    jobName = fn[1];
                }
                if (fn.Length > 2)
                {
                    userName = fn[2];
                }
                break;
            }
            if (orgStart < 0)
            {
                jobName = "";
                userName = "";
            }

            //効果適用条件
            str = @"*EF";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                efParam = enc.GetString(orgFileHeader, orgStart + 3, orgEnd - orgStart - 3);
                break;
            }
            if (orgStart < 0)
            {
                efParam = null;
            }

            //印字回数
            str = @"*PC";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            while (orgStart >= 0)
            {
                str = @";";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                // Field 0 is the default count for each layer, field 1 becomes pc0, and fields 2–4
                // override layers 1–3. Empty fields keep the defaults of 1 and 0. Example:
                // "*PC2,1,3;" gives [1,3,2,2].
                string strPC = enc.GetString(orgFileHeader, orgStart + 3, orgEnd - orgStart - 3);
                if (strPC != null && strPC != "")
                {
                    string[] pc = strPC.Split(',');
                    int pc1 = -1;
                    int pc2 = -1;
                    int pc3 = -1;
                    if (pc.Length > 2)
                    {
                        int eachPass = 1;
                        if (pc[0] != "")
                        {
                            eachPass = int.Parse(pc[0]);
                        }
                        int pc0 = 0;
                        if (pc[1] != "")
                        {
                            pc0 = int.Parse(pc[1]);
                        }
                        pc1 = pc2 = pc3 = eachPass;

                        if (pc.Length > 2 && pc[2] != "")
                        {
                            pc1 = int.Parse(pc[2]);
                        }
                        // 1層目
                        if (pc.Length > 3 && pc[3] != "")
                        {
                            pc2 = int.Parse(pc[3]);
                        }
                        // 2層目
                        if (pc.Length > 4 && pc[4] != "")
                        {
                            pc3 = int.Parse(pc[4]);
                        }
                        // 3層目

                        printCount = new List<int>
                        {
                            pc0,
                            pc1,
                            pc2,
                            pc3
                        };
                    }
                    break;
                }
                break;
            }


            //挿入コマンド *FF0;
            str = @"*FF0;";
            // hardStart marks where the escape sequences begin. When neither terminator is found
            // it is -1, and that value is passed as the start for the later searches.
            int hardStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
            if (hardStart < 0)
            {
                str = @"*FF;";
                hardStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), 0);
                if (hardStart < 0)
                {
                    hardStart = -1;
                }
            }
            if (hardStart >= 0)
            {
                // Keeps the first hardStart + 4 bytes, then drops byte 0, the leading control
                // byte. Example: "*FF;" at offset 100 keeps bytes 1..103, which ends with the ';'.
                byte[] premCom = new ArraySegment<byte>(orgFileHeader, 0, hardStart + 4).ToArray();
                string strPremCom = Encoding.ASCII.GetString(new ArraySegment<byte>(premCom, 1, hardStart + 4 - 1).ToArray());
                pmCommands = Regex.Replace(strPremCom, @"\*PQ[0-9]+;", string.Empty);
                pmCommands = Regex.Replace(pmCommands, @"\*EF[0-9]+;", string.Empty);
            }

            str = "" + (char)27 + "*r-";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            while (orgStart >= 0)
            {
                str = @"U";
                orgEnd = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart);
                if (orgEnd < 0)
                {
                    orgStart = -1;
                    break;
                }
                // The digits between "ESC*r-" and the next 'U' become both colorMode and
                // inColorMode. For example ESC*r-3U gives 3, and both are set to -1 when the
                // sequence is absent.
                byte[] sColorMode = new byte[orgEnd - orgStart - ("" + (char)27 + "*r-").Length];
                Array.Copy(orgFileHeader, orgStart + ("" + (char)27 + "*r-").Length, sColorMode, 0, orgEnd - orgStart - ("" + (char)27 + "*r-").Length);
                inColorMode = colorMode = int.Parse(Encoding.ASCII.GetString(sColorMode));
                break;
            }
            if (orgStart < 0)
            {
                inColorMode = colorMode = -1;
            }


            // Width is the number ending at the first 'S' (or 's', if no 'S') after hardStart. The
            // ESC*r prefix is searched from 10 bytes back, and the match is rejected if it does
            // not lie before the letter.
            str = @"S";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            if (orgStart < 0)
            {
                str = @"s";
                orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            }
            while (orgStart >= 0)
            {
                str = @"" + (char)27 + "*r";
                int orgTempStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart - 10);
                if (orgTempStart < 0 || orgStart < orgTempStart + str.Length)
                {
                    orgStart = -1;
                    break;
                }
                byte[] sWidth = new byte[orgStart - orgTempStart - str.Length];
                Array.Copy(orgFileHeader, orgTempStart + str.Length, sWidth, 0, sWidth.Length);
                // Divided by bitPerPix. For example ESC*r1024S with bitPerPix 2 gives 512.
                orgFileImageSize.Width = int.Parse(Encoding.ASCII.GetString(sWidth)) / (int)bitPerPix;
                break;
            }
            if (orgStart < 0)
            {
                // Without a width, parsing stops here: compressMode stays 0, Height stays 0 and
                // startRasterData stays -1.
                return;
            }

            compressMode = 0;
            str = @"M";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            // Skips any 'M' not preceded by an ASCII digit, so letters inside other text are
            // passed over. Lowercase 'm' is tried only if no such 'M' is found.
            while (orgStart > 0)
            {
                if (orgFileHeader[orgStart - 1] >= 0x30 && orgFileHeader[orgStart - 1] <= 0x39)
                {
                    break;
                }
                else
                {
                    orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart + 1);
                }
            }


            if (orgStart < 0)
            {
                str = @"m";
                orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            }
            while (orgStart >= 0)
            {
                str = @"" + (char)27 + "*b";
                // Looks back 5 bytes for ESC*b. For example ESC*b2M gives compressMode 2; if no
                // prefix fits, compressMode stays 0.
                int orgTempStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart - 5);
                if (orgTempStart < 0 || orgStart < orgTempStart + str.Length)
                {
                    orgStart = -1;
                    break;
                }
                byte[] sMode = new byte[orgStart - orgTempStart - str.Length];
                Array.Copy(orgFileHeader, orgTempStart + str.Length, sMode, 0, sMode.Length);
                compressMode = int.Parse(Encoding.ASCII.GetString(sMode));
                break;
            }

            // 高さを取得するs
            orgFileImageSize.Height = 0;
            str = @"T";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            // Same digit-before-letter scan as for 'M'. Height then comes from ESC*r<digits>T, for
            // example ESC*r600T gives 600, and stays 0 when nothing matches.
            while (orgStart > 0)
            {
                if (orgFileHeader[orgStart - 1] >= 0x30 && orgFileHeader[orgStart - 1] <= 0x39)
                {
                    break;
                }
                else
                {
                    orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart + 1);
                }
            }

            if (orgStart < 0)
            {
                str = @"t";
                orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            }

            while (orgStart >= 0)
            {
                str = @"" + (char)27 + "*r";
                int orgTempStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), orgStart - 10);
                if (orgTempStart < 0 || orgStart < orgTempStart + str.Length)
                {
                    orgStart = -1;
                    break;
                }
                byte[] sHeight = new byte[orgStart - orgTempStart - str.Length];
                Array.Copy(orgFileHeader, orgTempStart + str.Length, sHeight, 0, sHeight.Length);
                orgFileImageSize.Height = int.Parse(Encoding.ASCII.GetString(sHeight));
                break;
            }

            str = "" + (char)27 + "*r0A";
            orgStart = WpsDll.ByteSearch(orgFileHeader, Encoding.ASCII.GetBytes(str), hardStart);
            while (orgStart >= 0)
            {
                // Points to the first byte after ESC*r0A, where raster data begins.
                startRasterData = orgStart + Encoding.ASCII.GetBytes(str).Length;
                break;
            }
            if (orgStart < 0)
            {
                startRasterData = -1;
            }
        }//JobParameter

        /// <summary>
        /// Rounds one row of width × bitPerPix bits up to a whole number of 64-bit words, then
        /// converts the result to bytes. Example: width 100 at 2 bits per pixel is 200 bits, which
        /// rounds up to 4 words, i.e. 256 bits or 32 bytes.
        /// </summary>
        public ulong BandByteWidth
        {
            get
            {
                int bandPixelWidth = orgFileImageSize.Width;
                int? bandQWord = (bandPixelWidth * bitPerPix + 63) / 64;
                return (ulong)((bandQWord) * 64) / 8;
            }
        }
    }
}
