/*
 * Holds one pass-rearrangement condition: pass counts, paper-feed and carriage-offset tables,
 * virtual-head and layer tables, effect entries and the header and footer commands. One
 * constructor parses these from the comma-separated strings of an XmlPassRearrangeCondition.
 * Another builds them from a PassDivCond, making 4 virtual heads, or 8 when twoMountCtrl is set.
 * inNumPlane picks which row of v2iTable and v2pTable the v2i and v2p properties return. The two
 * pass-height methods sum spans of paperFeedTable with wrap-around indexing.
 */
using System;
using System.IO;//出力用
using System.Collections.Generic;
using System.Linq;

namespace WPS_DLL
{
    public class PassRearrangementCondition
    {
        //XmlRegion用
        //XmlPassRearrangeConditionに記載されている分
        public string pq;/**<pqから抽出したインク滴条件*/
        public string wl;/**<wlから抽出した波長条件*/
        public string ef;/**<efから抽出したエフェクト条件*/

        public int passCr;/**<CRパス数*/
        public int passPf;/**<PFパス数*/
        public int physHeadIndex;/**<物理ヘッド番号*/
        public int numVirtualHead;/**<バーチャルヘッド数*/
        public int[] paperFeedTable;/**<紙送りテーブル*/
        public int[] crOffsetTable;/**<CRオフセットテーブル*/
        public int asNozzles;/**<MWの有効ノズル数*/

        public List<int> inNumPlanes;/**<分割対象プレーン情報*/
        /// <summary>
        /// Starts at 0 and changes only through the inNumPlane setter. v2i and v2p throw
        /// KeyNotFoundException while it is not a key of their tables.
        /// </summary>
        private int _inNumPlane;/**<個別データ展開勾配(必要に応じてセットされる、そうでなければ本来はXMLに記載されたものをセットすることが望ましい)*/
        //XMLではDictionaryにしても読み込まずエラーとなるためいったん配列に格納
        public Dictionary<int, int[]> v2iTable;/**<個別データ展開テーブル(個別データ展開勾配逆引き用)*/
        public Dictionary<int, int[]> v2pTable;/**<個別データ展開テーブル*/

        public List<VirtualHeadInfo> virtualHeadTable;/**<バーチャルヘッド情報テーブル*/
        public int[][] layerVhTable;/**<レイヤ情報テーブル*/
        public Dictionary<string, EffectInfo> defaultEffectDataTable;/**<エフェクト情報テーブル*/
        public string headerCommand;/**<プリンタコマンド*/
        public string footerCommand;
        public int inNumPlane
        {
            get
            {
                return _inNumPlane;
            }
            set
            {
                //指定されたプレーンが分割対象ならセット
                if (inNumPlanes.Contains(value))
                {
                    _inNumPlane = value;
                }
            }
        }
        public int[] v2i { get { return v2iTable[_inNumPlane]; } }
        public int[] v2p { get { return v2pTable[_inNumPlane]; } }

        public List<List<int>> printCountTable;

        /// <summary>
        /// Example: passCr 2 and passPf 4 give 8.
        /// </summary>
        public int BasePass { get { return passCr * passPf; } }

        /// <summary>
        /// デフォルトコンストラクタ(下位クラスのコンストラクタで処理されるべき内容まで網羅してる、下位クラスでは上位クラスのコンストラクタを参照するように記載すること)
        /// </summary>
        public PassRearrangementCondition()
        {
            pq = ef = wl = "";
            paperFeedTable = new int[0];
            crOffsetTable = new int[0];
            inNumPlanes = new List<int>();
            v2iTable = new Dictionary<int, int[]>();
            v2pTable = new Dictionary<int, int[]>();
            virtualHeadTable = new List<VirtualHeadInfo>();
            // One empty row, so layerVhTable[0] can be indexed without a null check.
            layerVhTable = new int[][] { new int[0] };
            defaultEffectDataTable = new Dictionary<string, EffectInfo>();
            headerCommand = footerCommand = string.Empty;
            physHeadIndex = 0;
            printCountTable = new List<List<int>>();
            asNozzles = 0;
        }

        /// <summary>
        /// コンストラクタ(XML読み込み用)
        /// </summary>
        public PassRearrangementCondition(XmlPassRearrangeCondition xpc)
        {
            //条件条件名、リザーブ情報の取り出し
            string[] strItems = xpc.items.Split(',');
            // Expected field order is pq, wl, passCr, passPf, physHeadIndex, numVirtualHead and an
            // optional asNozzles. Example: "Q1,0,2,4,0,4" gives two CR passes, four PF passes and
            // four virtual heads.
            pq = strItems[0];
            wl = strItems[1];
            ef = string.Empty;//効果適用用の条件を読み込むときにセット

            //パス数、プレーン数の取り出し
            passCr = int.Parse(strItems[2]);
            passPf = int.Parse(strItems[3]);
            physHeadIndex = int.Parse(strItems[4]);
            numVirtualHead = int.Parse(strItems[5]);
            if (strItems.Length > 6)
            {
                asNozzles = int.Parse(strItems[6]);
            }

            //紙送りテーブル
            paperFeedTable = Array.ConvertAll(xpc.paperFeedTable.Split(','), int.Parse);

            //CR位置オフセット
            crOffsetTable = Array.ConvertAll(xpc.crOffsetTable.Split(','), int.Parse);

            //インプレーン数
            inNumPlanes = new List<int>();
            inNumPlanes.AddRange(Array.ConvertAll(xpc.inNumPlanes.Split(','), int.Parse));

            //個別データ展開テーブル（逆引き用）
            v2iTable = new Dictionary<int, int[]>();
            foreach (string row in xpc.v2iTable)
            {
                string[] rp = row.Split(',');
                // The first value of each row is the plane key and the rest form the array.
                // Example: "4,1,2,3,4" maps 4 to [1,2,3,4]. A repeated key makes Add throw.
                v2iTable.Add(int.Parse(rp[0]), Array.ConvertAll(rp.Skip(1).ToArray(), int.Parse));
            }
            //個別データ展開テーブル
            v2pTable = new Dictionary<int, int[]>();
            foreach (string row in xpc.v2pTable)
            {
                string[] rp = row.Split(',');
                v2pTable.Add(int.Parse(rp[0]), Array.ConvertAll(rp.Skip(1).ToArray(), int.Parse));
            }

            //バーチャルヘッド情報
            virtualHeadTable = new List<VirtualHeadInfo>();
            foreach (var vh in xpc.virtualHeads)
            {
                virtualHeadTable.Add(new VirtualHeadInfo(vh));//追加
            }
            //レイヤテーブル
            layerVhTable = new int[xpc.layerVhTable.Count()][];
            int layerIndex = 0;
            foreach (string row in xpc.layerVhTable)
            {
                layerVhTable[layerIndex++] = Array.ConvertAll(row.Split(','), int.Parse);
            }

            //エフェクト情報テーブル
            defaultEffectDataTable = new Dictionary<string, EffectInfo>();
            foreach (string str in xpc.defaultEffectDataTable)
            {
                string[] items = str.Split(',');
                string key = items[0];
                // The first field is the dictionary key, and the rest must parse as EffectInfo
                // text. Example: "K,E,1,2" maps K to name E with crOffset 1 and pfOffset 2.
                defaultEffectDataTable.Add(key, new EffectInfo(String.Join(",", items.Skip(1))));

            }

            //Header送信コマンド
            headerCommand = xpc.headerCommand;
            //Footer送信コマンド
            footerCommand = xpc.footerCommand;

            //印字回数情報テーブル
            printCountTable = new List<List<int>>();
            foreach (string row in xpc.printCountTable)
            {
                string[] items = row.Split(',');
                // Split returns [""] for an empty row, so such rows become empty lists and keep
                // later row indexes aligned.
                if (items.Length == 0 || items[0] == "")
                {
                    printCountTable.Add(new List<int>(0));
                }
                else
                {
                    //一行に配置された印字回数情報の取り出し
                    printCountTable.Add(new List<int>(Array.ConvertAll(items.ToArray(), int.Parse)));
                }
            }
        }//PassRearrangementCondition

        //追加
        //説明：分割条件からの作成
        //入力：作成元の分割条件
        /// <summary>
        /// コンストラクタ(分割ライブラリ用)
        /// </summary>
        public PassRearrangementCondition(PassDivCond passDivCond)
        {
            //条件条件名、リザーブ情報の取り出し
            pq = passDivCond.pq;
            // Same value JobParameter uses when *WL is missing.
            wl = "0";
            ef = string.Empty;

            //パス数、プレーン数の取り出し
            passCr = passDivCond.passCR;
            if (passDivCond.twoMountCtrl)
            {
                // Two-mount control doubles the CR pass count and the number of virtual heads (4
                // to 8).
                passCr *= 2;
            }
            passPf = passDivCond.passPF;
            physHeadIndex = 0;//できるだけ未使用
            asNozzles = 0;
            numVirtualHead = passDivCond.twoMountCtrl ? 8 : 4;

            //紙送りテーブル
            paperFeedTable = (int[])passDivCond.feedTable.Clone();

            //CR位置オフセット
            crOffsetTable = (int[])passDivCond.crOffsetTable.Clone();

            //インプレーン数
            inNumPlanes = new List<int>();
            inNumPlanes.Add(4);

            //個別データ展開テーブル（逆引き用）
            v2iTable = new Dictionary<int, int[]>();
            int[] v2pvals = new int[numVirtualHead];
            for (int vi = 0; vi < numVirtualHead; vi++)
            {
                // Virtual heads map to physical planes 1–4 in turn, so 8 heads give
                // [1,2,3,4,1,2,3,4], while v2p below numbers them 1..8.
                v2pvals[vi] = vi % 4 + 1;
            }
            v2iTable.Add(4, (int[])v2pvals.Clone());

            //個別データ展開テーブル
            v2pTable = new Dictionary<int, int[]>();
            for (int vi = 0; vi < numVirtualHead; vi++)
            {
                v2pvals[vi] = vi + 1;
            }
            v2pTable.Add(4, (int[])v2pvals.Clone());

            //バーチャルヘッド情報
            virtualHeadTable = new List<VirtualHeadInfo>();
            var virtualHeadInfo = new XmlVirtualHead();
            // Usable nozzles exclude the bad ones at both ends. Example: 180 total with 2 at the
            // bottom and 3 at the top leaves 175.
            int nozzle = passDivCond.totalNozzle - passDivCond.ngNozzleBottom - passDivCond.ngNozzleTop;
            int nozzleStep = 1;
            int overlap = passDivCond.overLap;
            int bNozzle = passDivCond.ngNozzleBottom;
            int offset = 0;
            virtualHeadInfo.items = string.Format("{0},{1},{2},{3},{4}", nozzle, nozzleStep, overlap, bNozzle, offset);
            for (int physNo = 0; physNo < 4; physNo++)
            {
                // One XmlVirtualHead object is reused for every head; only its effect index table
                // is replaced before each VirtualHeadInfo is built.
                virtualHeadInfo.xmlEffectIndexTable = String.Join(",", passDivCond.effectIndexTable2[physNo]);
                virtualHeadTable.Add(new VirtualHeadInfo(virtualHeadInfo));//追加
            }
            if (numVirtualHead > 4)
            {
                bNozzle = passDivCond.ngNozzleBottom;
                // Heads 4 and above differ from the first four only by the carriage offset taken
                // from headCrOffset[0].
                offset = passDivCond.headCrOffset[0];
                virtualHeadInfo.items = string.Format("{0},{1},{2},{3},{4}", nozzle, nozzleStep, overlap, bNozzle, offset);
                for (int physNo = 4; physNo < numVirtualHead; physNo++)
                {
                    virtualHeadInfo.xmlEffectIndexTable = String.Join(",", passDivCond.effectIndexTable2[physNo]);
                    virtualHeadTable.Add(new VirtualHeadInfo(virtualHeadInfo));//追加
                }
            }

            //レイヤテーブル
            layerVhTable = new int[1][];
            layerVhTable[0] = new int[0];

            //エフェクト情報テーブル
            defaultEffectDataTable = new Dictionary<string, EffectInfo>();
            foreach (EffectImplementData item in passDivCond.effectDataTable)
            {
                // Each effect entry is round-tripped through its ToString text and split the same
                // way as the XML entries.
                string[] items = item.ToString().Split(',');
                string key = items[0];
                defaultEffectDataTable.Add(key, new EffectInfo(String.Join(",", items.Skip(1))));

            }

            //Header送信コマンド
            headerCommand = passDivCond.headPm;
            //Footer送信コマンド
            footerCommand = passDivCond.optionPm;

            //印字回数情報テーブル
            printCountTable = new List<List<int>>();
        }//分割条件からのコンストラクタ

        //説明：指定範囲のパス高さの取得
        //入力：計算開始位置、計算終了位置
        //出力：指定範囲のパス高さの総和
        //備考：入力値は0オリジン。スタート>終了の指定は可能
        public int GetTotalPassHeight(int start, int end)
        {
            int total = 0;
            // Indexes wrap modulo the table length, and an empty table throws
            // DivideByZeroException. If start is past end after wrapping, only start through the
            // last entry is summed. Example: [10,20,30,40] with start 3 and end 5 gives end 1, so
            // end is reset to 3 and the result is 40.
            start %= (paperFeedTable.Count());
            end %= (paperFeedTable.Count());
            if (start > end)
            {
                end = paperFeedTable.Count() - 1;
            }
            for (int range = start; range <= end; range++)
            {
                total += paperFeedTable[range];
            }
            return total;
        }//int GetTotalPassHeight(int start,int end)

        //説明：指定範囲のパス高さの取得
        //入力：計算開始位置、計算終了位置
        //出力：指定範囲のパス高さの総和
        //備考：入力値は0オリジン。パス数をリング状に含めて計算
        public int GetSimplePassHeight(int start, int end)
        {
            int total = 0;
            // start2 is the offset of the last BasePass entries in paperFeedTable, and indexes are
            // taken modulo BasePass before being shifted by it. Example: 10 entries with BasePass
            // 8 give start2 2, so start 0 and end 1 sum entries 2 and 3.
            int start2 = Math.Max(paperFeedTable.Length - BasePass, 0);
            start %= (BasePass);
            end %= (BasePass);
            if (start > end)
            {
                end = BasePass - 1;
            }
            for (int range = start; range <= end; range++)
            {
                total += paperFeedTable[(range + start2) % paperFeedTable.Length];
            }
            return total;
        }//int GetSimplePassHeight(int start,int end)
    }
}
