/*
 * Models a print head block as a set of virtual heads, each holding one zeroed, pooled band buffer
 * per nozzle plus geometry that maps nozzle numbers to image lines. HeadBlock builds the heads
 * from a pass rearrangement condition and loads their print-effect masks. It then advances a
 * shared baseLine through the paper feed table in ProceedPass. CalcPassData fills every head's
 * bands by reading rasters at the nozzle lines and masking or copying them. ProceedPass must run
 * before CalcPassData, because CalcPassData reads feedTableIndex, baseLine and currentPass - 1.
 * Layer offsets, head shifts and NG-nozzle compensation adjust the heads, the in-plane pass table
 * and the effect keys between passes.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
namespace WPS_DLL
{
    //class for each head block
    public class VirtualHead : VirtualHeadInfo
    {
        /// <summary>
        /// Built by HeadBlock as "index:inChannel-outChannel", for example "0:1-2", and used as the
        /// prefix of this head's corrected effect keys ("id%key").
        /// </summary>
        public string id { get; private set; }="";
        /// <summary>
        /// Nozzle step of the physical output channel; it is the divisor in every line calculation
        /// below, so it must not be zero.
        /// </summary>
        private int outStep=1;
        public int inPlanePassIndex;
        /// <summary>
        /// Set by SetLayerOffset: X joins inChannel as the in-plane pass key, and Y is subtracted
        /// from each nozzle line in CalcPassData.
        /// </summary>
        public Point refOffset;
        public ulong bandByteWidth { get; private set; }
        /// <summary>
        /// 1-based physical channel; 0 means no physical head, and CalcPassData then writes zeros
        /// instead of image data.
        /// </summary>
        public int outChannel;
        public int inChannel;
        /// <summary>
        /// 1-based row of layerVhTable holding this head, or 0 when the head is in no layer;
        /// unlayered heads ignore the layer selection.
        /// </summary>
        public int belongingLayer;
        public int baseLocation = 0;
        /// <summary>
        /// baseLocation is the physical channel's location, so MoveLocation shifts only the
        /// _location part.
        /// </summary>
        public int Location { get { return _location + baseLocation; } }
        /// <summary>
        /// Position of the last nozzle; for example, Location 10, numNozzle 4 and nozzleStep 2 give
        /// 16. Nozzle 1 sits here and nozzle numNozzle sits at Location.
        /// </summary>
        public int startNozzle { get { return Location + (numNozzle - 1) * nozzleStep; } }
        /// <summary>
        /// Multiplies before dividing, so rounding happens once: base 100, Location 10, passPf 4
        /// and outStep 2 give 100 - 40 / 2 = 80.
        /// </summary>
        public int GetTopLine(int headBlockBase, int passPf) => headBlockBase - Location * passPf / outStep;
        public int GetStartLine(int headBlockBase, int passPf) => headBlockBase - startNozzle * passPf / outStep;
		/// <summary>
		/// Nozzle 1 lands on the start line, and each higher number adds nozzleStep * passPf /
		/// outStep lines toward the top line.
		/// </summary>
		public int GetNozzleLine(int headBlockBase, int passPf, int nozzleNumber) => GetStartLine(headBlockBase, passPf)
            + (nozzleNumber - 1) * nozzleStep * passPf / outStep;

        /// <summary>
        /// Point data bands for each nozzle
        /// </summary>
       public List<IMemoryOwner<byte>> bandData = new List<IMemoryOwner<byte>>();
       /// <summary>
       /// Rent can return more memory than requested, so each buffer is zero-filled in full before
       /// use.
       /// </summary>
       private System.Buffers.MemoryPool<byte> pool = MemoryPool<byte>.Shared;

        public VirtualHead(string id, VirtualHeadInfo headInfo, ulong bandByteWidth, int inChannel ,int outChannel, int belongingLayer
            , int outChNozzleStep, int outChLocation) 
            : base(headInfo)
        {
            this.id = id;
			this.outChannel = outChannel;
            this.inChannel = inChannel;
            this.belongingLayer = belongingLayer;
            this.bandByteWidth = bandByteWidth;  //byte
			this.outStep = outChNozzleStep;
			this.baseLocation = outChLocation;

            // One buffer per nozzle, in order: bandData[j] belongs to nozzle j + 1 in
            // CalcPassData.
            for (int i = 0; i < numNozzle; i++)
            {
                
                var buffer=pool.Rent((int)bandByteWidth);
                buffer.Memory.Span.Fill(0);

                bandData.Add(buffer);
            }

        } 
        

        /// <summary>
        /// Maps each 1-based NG nozzle to the nozzles that stand in for it. Candidates are nozzles
        /// whose 0-based numbers differ from it by a multiple of numNozzle - overlapNzl, excluding
        /// itself and other NG nozzles. Example: 10 nozzles and overlap 2 give a period of 8, so NG
        /// nozzle 2 is replaced by nozzle 10. Each NG number must appear once, because
        /// Dictionary.Add throws on a repeated key.
        /// </summary>
        public Dictionary<int, List<int>> MakeNozzleCorrection(List<int> ngNozzles)
        {
            var numNozzles = numNozzle; //現在の論理ヘッドのノズル数 
            var overlapNzls = overlapNzl; //オーバーラップソフト補完用のノズル数 
            var topNzl = 0; //論理ノズル配置の下限　０以下はノズル補完しない 
            var bottomNzl = 0;
            
            Dictionary<int, List<int>> corrNzlList = new Dictionary<int, List<int>>();

            // With topNzl and bottomNzl both 0, the period is simply numNozzles - overlapNzls.
            int denom = numNozzles - topNzl - bottomNzl - overlapNzls;
            foreach (int tgt in ngNozzles)
            {
                int tgtA = tgt - topNzl - 1; //0起算の指定ノズル番号 
                if (tgtA >= 0 && tgtA < (numNozzles - bottomNzl - topNzl))
                {
                     
                    
                    var rem= tgtA % (denom); //各論理ヘッドの第一論理ノズルが接続される指定ノズル番号 

                    // A key is added even when no candidate qualifies; NozzleCompensation treats
                    // an empty list as a failure.
                    corrNzlList.Add(tgt, new List<int>());

                    for (int baseN = rem; baseN < numNozzles; baseN += denom) //現在の論理ヘッドで指定ノズルと結合されている論理ノズル番号の列
                    {
                        
                        if ((baseN != tgtA) && (baseN < numNozzles - bottomNzl - topNzl)
                            && (!checkNgNozzleDuplication(baseN + 1 + topNzl, ngNozzles))) //対象の物理ノズル番号を列挙 
                            corrNzlList[tgt].Add(baseN +  topNzl + 1);
                        
                    }

                }
            }
            return corrNzlList;
        }

        /// <summary>
        /// Linear membership test over the NG list.
        /// </summary>
        bool checkNgNozzleDuplication(int target, List<int> ngNozzles)
        {
            bool b = false;
            foreach (int a in ngNozzles)
            {
                if (target == a)
                {
                    b = true;
                    break;
                }
            }
            return b;
        }
        /// <summary>
        /// Applies the shift even when it makes _location negative; the false return only reports
        /// that result.
        /// </summary>
        public bool MoveLocation(int offset)
        {
            bool b = true;
            this._location += offset;
            if (this._location < 0)
                b = false;
            return b;
        }
    }
    //class for script-dependent data
    internal class HeadBlock
    {
        /// <summary>
        /// Chosen by ProceedPass and read by CalcPassData and currentPassCrOffset.
        /// </summary>
        int feedTableIndex;
        /// <summary>
        /// One offset per layerVhTable row, indexed by layer - 1; it is empty when there is no
        /// layer table.
        /// </summary>
        List<Point> layerOffset;
        /// <summary>
        /// Smallest head Location; startNozzle below is the largest last-nozzle position. Both
        /// start from sentinels so the first head sets them.
        /// </summary>
        public int topNozzle { get; private set; }
        public int startNozzle { get; private set; }
        int totalHeight;
        public ulong printWidth;


        /// <summary>
        /// Counts advanced passes; CalcPassData picks effect slots with currentPass - 1, so at
        /// least one ProceedPass call must come first.
        /// </summary>
        public int currentPass { get; private set; }
        int passPf;
        int bitPerPixel;
        public List<VirtualHead> virtualHeads { get; private set; }
        /// <summary>
        /// Extra lines raised by SetLayerOffset when a layer's vertical offset pushes heads past
        /// the top or the start line.
        /// </summary>
        public int reqAdditionalLineStart = 0;
        public int reqAdditionalLineTop = 0;
        /// <summary>
        /// Distinct (inChannel, refOffset.X) pairs; a head's inPlanePassIndex is its pair's index
        /// here and selects the raster plane in GetRaster.
        /// </summary>
        public List<KeyValuePair<int, int>> inPlaneShift;
        public PassRearrangementCondition passCond { get; private set; }
        public Dictionary<string,PrintEffect> printEffects=new Dictionary<string, PrintEffect>();
        /// <summary>
        /// Uses the block-wide maxStep: baseLine 100, topNozzle 10, passPf 4 and maxStep 2 give 80.
        /// </summary>
        public int topLine { get { return baseLine - topNozzle * passCond.passPf / maxStep; } }
        public int startLine { get { return baseLine - startNozzle * passCond.passPf / maxStep; } }
        /// <summary>
        /// -1 until the first ProceedPass, which shifts it by the top nozzle's offset.
        /// </summary>
        public int baseLine { get; private set; } = -1;
        public int prevBaseLine { get; private set; }
        List<int> printCount = new List<int>();
        public int maxStep = 1;
        /// <summary>
        /// Line span from top to last nozzle: totalHeight 17, passPf 4 and maxStep 2 give 16 * 4 /
        /// 2 + 1 = 33.
        /// </summary>
        public int reqTotalLine { get { return (totalHeight - 1) * passCond.passPf / maxStep + 1; } }
        public int currentPassCrOffset { get { return passCond.crOffsetTable[feedTableIndex]; } }
        public IMemoryOwner<byte> zeroData { get; private set;}
		private System.Buffers.MemoryPool<byte> pool = MemoryPool<byte>.Shared;

		/// <summary>
		/// Set necessary data corresponding to the script
		/// </summary>
		/// <param name="passCondition">Pass rearrangement condition</param>
		/// <param name="job">JobParameter structure object</param>
		public HeadBlock(PassRearrangementCondition passCondition, JobParameter job, PhysicalHead physicalHead, string baseFolder, string printerName)
        {
            topNozzle = int.MaxValue;
            startNozzle = int.MinValue;
            passCond = passCondition;
            passPf = passCond.passPf;
            // A missing bitPerPix becomes 0.
            bitPerPixel = job.bitPerPix.GetValueOrDefault();

            // If the script or a head's effects fail to load, the constructor returns early,
            // leaving virtualHeads null and the block unusable.
            if (!AddEffectData(job, passCond.defaultEffectDataTable,baseFolder,printerName))
                return;
           
          
            virtualHeads = new List<VirtualHead>();

            int i = 0;
            foreach (var vh in passCondition.virtualHeadTable)
            {
                // v2p and v2i are indexed by head order, so they must have at least as many
                // entries as virtualHeadTable.
                int outChannel = passCond.v2p[i]; //物理ヘッド
				int inChannel = passCond.v2i[i]; //i版
				string id = $"{i}:{inChannel}-{outChannel}";
                // Splits the job band across passCr positions, rounding up, then rounds up to a
                // multiple of 8: BandByteWidth 1000 and passCr 3 give 334, then 336.
                ulong bandWidth = ((ulong)((long)job.BandByteWidth
                    + passCondition.passCr - 1)
                    / (ulong)passCondition.passCr + 7) / 8 * 8;
                //物理ヘッドは0スタート
                int belongingLayer=0;
                // Rows of layerVhTable hold 1-based head numbers, hence i + 1; the first matching
                // row wins.
                if(passCondition.layerVhTable!=null)
                    for (int j = 0; j < passCond.layerVhTable.Length; j++)
                    {
                        
                        if (Array.IndexOf(passCond.layerVhTable[j], i+1) >= 0)
                        {
                            belongingLayer = j + 1;
                            break;
                        }
                    }
                // Physical channels are 1-based; with outChannel 0 the head gets step 1 and
                // location 0.
                virtualHeads.Add(new VirtualHead(id, vh, bandWidth, inChannel,outChannel, belongingLayer,
                    outChannel>0? physicalHead.nozzleStep[outChannel-1]:1,
                    outChannel>0? physicalHead.location[outChannel-1]:0
                    ));
                // maxStep is the largest head nozzleStep, not the physical outStep, and it is the
                // divisor for block-level lines.
                maxStep = Math.Max(maxStep, virtualHeads[i].nozzleStep);

                // head毎のeffect bufferはここでadd
                if (virtualHeads[i].effectDataTable.Count > 0 && !AddEffectData(job, virtualHeads[i].effectDataTable, baseFolder, printerName))
                {
                    virtualHeads = null;
                    return;
                }

				// Same extent update as MoveVhOffset, computed from the table entry's numNozzle
				// and nozzleStep.
				if (topNozzle > virtualHeads[i].Location)
                    topNozzle = virtualHeads[i].Location;
                if (virtualHeads[i].Location + (vh.numNozzle - 1) * vh.nozzleStep > startNozzle)
                    startNozzle = virtualHeads[i].Location + (vh.numNozzle - 1) * vh.nozzleStep;

                // One unmasked "ALL" effect per distinct nozzle count; for example, a 128-nozzle
                // head gets "ALL128".
                if (!printEffects.ContainsKey("ALL" + vh.numNozzle.ToString()))
                {
                    var e = new PrintEffect("",vh.numNozzle, 0, 0, job.bitPerPix.GetValueOrDefault(), new Point(0, 0));
                    printEffects.Add("ALL" + vh.numNozzle.ToString(), e);
                }
                // Empty slots in the table entry point at that effect, so CalcPassData masks them
                // instead of copying raw rasters.
                for (int j=0; j< vh.effectIndexTable.Count(); j++)
                    if (vh.effectIndexTable[j] == "")
                        vh.effectIndexTable[j] = "ALL" + vh.numNozzle.ToString(); //Online laser related
                i++;
            }


            // Inclusive span of positions; for example, topNozzle 0 and startNozzle 16 give 17.
            totalHeight = startNozzle - topNozzle + 1;
            layerOffset = new List<Point>();
            if (passCond.layerVhTable != null)
                for (int j = 0; j < passCond.layerVhTable.Count(); j++)
                {
                    layerOffset.Add(new Point(0, 0));
                }
           
            // A single zero buffer is shared and copied into the bands of every disabled head in
            // CalcPassData.
            zeroData=pool.Rent((int)virtualHeads[0].bandByteWidth);
            // Every head gets the same bandWidth from the job, so slicing this buffer to any
            // head's width fits.
            zeroData.Memory.Span.Fill(0);


            inPlaneShift = new List<KeyValuePair<int, int>>();

            // All refOffsets are still (0,0) here, so heads are grouped by inChannel alone.
            RenewInplanePassTable();


        }

        /// <summary>
        /// With baseFolder/printerName.ZIP present, effects come from the archive, and an empty
        /// mask stops loading and returns false. Otherwise each effect is read from
        /// name_efParam.eff, falling back to name.eff; empty masks are skipped and the result stays
        /// true. Keys already loaded are kept, so the first load of a key wins.
        /// </summary>
        bool AddEffectData(JobParameter job, Dictionary<string, EffectInfo> effectData, string baseFolder, string printerName)
        {
            bool b = true;
            if (File.Exists(Path.Combine(baseFolder, printerName + ".ZIP")))
            {
                foreach (var effect in effectData)
                {
                    if (printEffects.ContainsKey(effect.Key))
                        continue;
                    var printEffect = new PrintEffect(baseFolder, printerName, effect.Value.name, 0, 0, 0, job.bitPerPix.GetValueOrDefault(),
                        new Point(effect.Value.crOffset, effect.Value.pfOffset), job.efParam);
                    if (printEffect.maskData.Count == 0)
                    {
                        b = false;
                        break;
                    }
                    printEffects.Add(effect.Key, printEffect);
                }
            }
            else
            {
                foreach (var effect in effectData)
                {
                    if (printEffects.ContainsKey(effect.Key))
                        continue;
                    string effectPath = Path.Combine(baseFolder, effect.Value.name + "_" + job.efParam + ".eff");
                    if (!File.Exists(effectPath))
                        effectPath = Path.Combine(baseFolder, effect.Value.name + ".eff");
                    var printEffect = new PrintEffect(effectPath, 0, 0, 0, job.bitPerPix.GetValueOrDefault(),
                        new Point(effect.Value.crOffset, effect.Value.pfOffset));
                    if (printEffect.maskData.Count != 0)
                        printEffects.Add(effect.Key, printEffect);
                }
            }
            return b;
        }

        /// <summary>
        /// KeyValuePair compares by value; for example, heads (1,0), (2,0), (1,5) and (2,0) get
        /// indices 0, 1, 2 and 1.
        /// </summary>
        void RenewInplanePassTable()
        {
            inPlaneShift.Clear();
            for (int i = 0; i < virtualHeads.Count; i++)
            {
                if (!inPlaneShift.Contains(new KeyValuePair<int, int>(virtualHeads[i].inChannel, virtualHeads[i].refOffset.X)))
                    inPlaneShift.Add(new KeyValuePair<int, int>(virtualHeads[i].inChannel, virtualHeads[i].refOffset.X));
                virtualHeads[i].inPlanePassIndex =
                    inPlaneShift.IndexOf(new KeyValuePair<int, int>(virtualHeads[i].inChannel, virtualHeads[i].refOffset.X));
            }
        }
        /// <summary>
        /// layer is 1-based; out of range, or with no layer table, it returns false and changes
        /// nothing.
        /// </summary>
        public bool SetLayerOffset(int layer,Point offset)
        {
            bool b = false;
            if (layer - 1 >= 0 && layer <= layerOffset.Count)
            {
                layerOffset[layer - 1] = new Point(offset.X, offset.Y );
                foreach (int n in passCond.layerVhTable[layer - 1])
                {
                    virtualHeads[n - 1].refOffset = layerOffset[layer - 1];
                    // Overwrites the head's entry, and RenewInplanePassTable then rebuilds the
                    // whole list.
                    inPlaneShift[virtualHeads[n - 1].inPlanePassIndex] =
                        new KeyValuePair<int, int>(virtualHeads[n - 1].inChannel, layerOffset[layer - 1].X );
                    // The += form sets reqAdditionalLineTop to offset.Y, or, in the next branch,
                    // reqAdditionalLineStart to -offset.Y. A top line at base 0 is never positive,
                    // so any positive Y larger than the current extra triggers it.
                    if (offset.Y > 0 && (virtualHeads[n - 1].GetTopLine(0, passPf) + reqAdditionalLineTop - offset.Y) < 0)
                        reqAdditionalLineTop += offset.Y- (reqAdditionalLineTop);
                    else if (offset.Y < 0 && (virtualHeads[n - 1].GetStartLine(0, passPf) + reqAdditionalLineStart - offset.Y) >= startLine)
                        reqAdditionalLineStart += (-offset.Y) - (reqAdditionalLineStart);

                }
                // Rebuilds indices, because the new X may merge with or split from other heads'
                // pairs.
                RenewInplanePassTable();
                b = true;
            }
            return b;
        }

        /// <summary>
        /// Check the Nozzle number and Rearrange
        /// </summary>
        public bool NozzleCorrection(PhysicalHead phyHead, string ngNozzles = "")
        {
            bool b = true;
            if (ngNozzles != "")
            {
                // Items are "channel-nozzle" or a bare nozzle that reuses the last channel:
                // "2-5,7,3-1" gives channel 2 nozzles 5 and 7, and channel 3 nozzle 1. Bare
                // numbers before any channel are dropped, and non-numbers make int.Parse throw.
                string[] ngItems = ngNozzles.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int channel = -1;
                Dictionary<int, List<int>> ngNozzlesByChannel = new Dictionary<int, List<int>>();
                foreach (string ngItem in ngItems)
                {
                    string[] fields = ngItem.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    int nozzle = -1;
                    if (fields.Length > 1)
                    {
                        channel = int.Parse(fields[0]);
                        nozzle = int.Parse(fields[1]);
                    }
                    else
                        nozzle = int.Parse(fields[0]);
                    if (channel > 0 && nozzle > 0)
                    {
                        if (!ngNozzlesByChannel.ContainsKey(channel))
                            ngNozzlesByChannel.Add(channel, new List<int>());
                        ngNozzlesByChannel[channel].Add(nozzle);
                    }


                }
                // Every channel is processed; one failure only turns the result false.
                foreach (int ngChannel in ngNozzlesByChannel.Keys)
                    b &= NozzleCompensation(phyHead, ngChannel, ngNozzlesByChannel[ngChannel].ToArray());
            }
            return b;
        }

        /// <summary>
        /// Counts feed-table passes until the image plus blankBand is covered. It starts with one
        /// full table and adds whole BasePass cycles of the simple pass height, then single feeds.
        /// Example: table length 6, BasePass 4, image end 1000, first coverage 400 and simple
        /// height 150 give 4 cycles, 1000 exactly, so 6 + 16 = 22.
        /// </summary>
        public int EstimateWholePass(int orgImageHeight)
        {
            if (orgImageHeight <= 0)
                return -1;

            int imageClosePos = orgImageHeight + WpsDll.blankBand;
            int feedPos = this.passCond.paperFeedTable.Length;
            int passPos = (this.startLine);
            int feedBase = Math.Max(this.passCond.paperFeedTable.Length - this.passCond.BasePass,0);
            int onePassHeight = this.passCond.GetTotalPassHeight(0, -1);
            passPos += onePassHeight;


            if (imageClosePos > passPos)
            {
                int simplePassHeight = this.passCond.GetSimplePassHeight(0, -1);
                int count = (imageClosePos - passPos) / simplePassHeight;
                int remainPassHeight = (imageClosePos - passPos) % simplePassHeight;
                passPos += simplePassHeight * count;
                feedPos += count * this.passCond.BasePass ;

                if (remainPassHeight > 0)
                {
                    int pfi;
                    for (int k = 0; passPos < imageClosePos;
                        passPos += this.passCond.paperFeedTable[pfi], ++k, k %= this.passCond.BasePass, feedPos++)
                    {
                        pfi = k % this.passCond.paperFeedTable.Length+ feedBase;
                    }
                }
            }

            
            return feedPos;
        }

        /// <param name="nozzleNumbers">start with 1</param>
		public bool NozzleCompensation(PhysicalHead phyHead, int channel, int[] nozzleNumbers)
		{
			bool b = true;
            // A channel of 0 or less is ignored and reported as success.
            if (channel - 1 < 0)
                return b;
			Dictionary<int, List<int>> ngNozzlesByHead = new Dictionary<int, List<int>>();
			foreach (int nozzleNumber in nozzleNumbers)
			{
                if (nozzleNumber > 0)
                {
                    // Position of the physical nozzle, with nozzle numberOfNozzle at location:
                    // location 0, 100 nozzles, step 2 and nozzle 98 give 4.
                    int ngPosition = phyHead.location[channel - 1] - (nozzleNumber - phyHead.numberOfNozzle[channel - 1]) * phyHead.nozzleStep[channel - 1];
                    for (int i = 0; i < virtualHeads.Count; i++)
                    {
                        VirtualHead head = virtualHeads[i];

                        if (head.outChannel == channel && head.Location <= ngPosition && head.startNozzle >= ngPosition)
                        {
                            // A covering head without overlap nozzles makes the whole call return
                            // false before any effect changes.
                            if (head.overlapNzl == 0)
                                b = false;
                            if ((ngPosition - head.Location) % head.nozzleStep == 0)
                            {
                                // Converts to the head's own numbering: Location 0, numNozzle 50,
                                // step 2 and position 4 give 48.
                                int realNum = -((ngPosition - head.Location) / head.nozzleStep) + head.numNozzle;
                                if (!ngNozzlesByHead.ContainsKey(i))
                                    ngNozzlesByHead[i] = new List<int>();
                                ngNozzlesByHead[i].Add(realNum);
                            }
                        }
                    }
                }
			}
			if (!b)
				return b;
            var correctionsByHead = new Dictionary<int, Dictionary<int, List<int>>>();
			for (int i = 0; i < virtualHeads.Count; i++)
			{
				if (ngNozzlesByHead.ContainsKey(i))
				{
					Dictionary<int, List<int>> dic = virtualHeads[i].MakeNozzleCorrection(ngNozzlesByHead[i]);
                    foreach (var j in dic)
                    {
                        if (!correctionsByHead.ContainsKey(i))
                            correctionsByHead.Add(i, new Dictionary<int, List<int>>());
                        correctionsByHead[i].Add(j.Key, j.Value);
                    }
				}
			}


            foreach (int i in correctionsByHead.Keys) //head block index
            {
                VirtualHead vHead = virtualHeads[i];
                for (int j = 0; j < vHead.effectIndexTable.Count; j++)
                {
                    string newKey = "";
                    string key = vHead.effectIndexTable[j];
                    // Keys already corrected are cut back to their base key, so each call starts
                    // from the uncorrected mask.
                    if (key.Contains("%"))
                    {
                        vHead.effectDataTable.Remove(key);
                        key=key.Substring(key.IndexOf("%")+1);
                        vHead.effectIndexTable[j] = key;
                    }

                    // Works on a copy, so the shared base effect used by other heads keeps its
                    // mask.
                    PrintEffect effect = new PrintEffect(printEffects[key]);
                    newKey = vHead.id + "%" + key;
					if (this.printEffects.ContainsKey(newKey))
						if (this.printEffects[newKey] != null)
							this.printEffects.Remove(newKey);
					foreach (var k in correctionsByHead[i])
                    {
                        // An empty replacement list sets b false; from then on this and later
                        // slots stay on their base key.
                        if (k.Value.Count > 0)
                            effect.correctNozzle(k.Key, k.Value, this.bitPerPixel);
                        else
                            b = false;
                    }
                    if (b && newKey != "")
                    {
                        this.virtualHeads[i].effectIndexTable[j] = newKey;
                        printEffects.Add(newKey, effect);
                        // Rebuilds masks after all corrections for this slot are applied.
                        printEffects[newKey].makeMaskData();
					}
                }
                

            }
            return b;
        }


        /// <summary>
        /// Shift, process front, and back Pass.
        /// </summary>
        public bool ProceedPass(out int feed, out int processTop, out int processBottom, int pass = 1)
        {
            feed = 0;
            prevBaseLine = baseLine;
            // The first pass also moves baseLine down to the top nozzle: topNozzle 10, passPf 4
            // and maxStep 2 add 20 to the initial -1.
            if (currentPass == 0) //1枚目の印字
            {
                feed = topNozzle * passPf / maxStep;
                baseLine += feed;
            }

            bool b = false;
            
            processTop = 0;
            processBottom = 0;
            // prevBaseLine thus includes the first-pass shift but not this call's table feeds.
            prevBaseLine = baseLine;
            feedTableIndex = 0;
            int pftLength = passCond.paperFeedTable.Length;
            for (int i = 0; i < pass; i++)
            {
                // The first pftLength passes use entries in order, then the last BasePass entries
                // cycle: length 6 and BasePass 4 give passes 6, 7, 8, 9 and 10 indices 2, 3, 4, 5
                // and 2.
                if (pftLength > passCond.BasePass)
                {
                    int basePos = pftLength - passCond.BasePass;
                    feedTableIndex = (currentPass < pftLength) ? currentPass : (currentPass - basePos) % passCond.BasePass + basePos;
                }
                else
                    feedTableIndex = currentPass % pftLength;
                
                 baseLine += passCond.paperFeedTable[feedTableIndex];

               
                // Reflects the last pass only; with pass 0 both stay 0 and feedTableIndex resets
                // to 0.
                processTop = baseLine;
                processBottom = startLine;

                feed += passCond.paperFeedTable[feedTableIndex];
                currentPass++;

            }

            return b;
        }

        public void CalcPassData(
            InBandManager2 bandManager, 
            List<int> planeSelection, List<int> layerSelection)
        {
            for (int i = 0; i < virtualHeads.Count; i++)
            {
                VirtualHead vHead = virtualHeads[i];

                // An empty plane or layer selection means all; unlayered heads ignore the layer
                // selection.
                if (vHead.outChannel != 0 && vHead.inChannel != 0
                        && (planeSelection.IndexOf(vHead.inChannel) >= 0 || planeSelection.Count == 0)
                        && (vHead.belongingLayer==0 ||layerSelection.Count==0 || layerSelection.IndexOf(vHead.belongingLayer) >=0 ))
                {

                    // Wraps the pass's carriage offset plus the head's offset: 1 + 2 with passCr 3
                    // gives 0.
                    int cr_index = (passCond.crOffsetTable[feedTableIndex] + vHead.crOffset) % passCond.passCr;

                    for (int j = 0; j < vHead.numNozzle; j++)
                    {
						// The row is this nozzle's line at the current baseLine, shifted by the
						// layer's vertical offset.
						IMemoryOwner<byte> raster=bandManager.GetRaster(vHead.inPlanePassIndex, 
                            vHead.GetNozzleLine(baseLine, passPf, j + 1) - vHead.refOffset.Y, cr_index);

                        // Effect slots rotate per pass: 4 slots at currentPass 6 use slot 1.
                        if (vHead.effectIndexTable.Count > 0 && vHead.effectIndexTable[(currentPass-1) % vHead.effectIndexTable.Count()] != "")
                        {
							// Combines the raster with row j of the effect mask into the nozzle's
							// band.
							BitShuffle.ByteArrayAnd(raster.Memory.Span, bandManager.onePassSize / 8,
                                printEffects[vHead.effectIndexTable[(currentPass-1) % vHead.effectIndexTable.Count()]].maskData[j].AsSpan(), 
                                printEffects[vHead.effectIndexTable[(currentPass - 1) % vHead.effectIndexTable.Count()]].maskData[j].Length / 8,
                                virtualHeads[i].bandData[j].Memory.Span); //&plane

						}

						else


						{
							raster.Memory.Span.CopyTo(virtualHeads[i].bandData[j].Memory.Span); //plane
						}
					}

                }
                else
                {    
                    // Heads that are off or not selected get zeros, so stale data from an earlier
                    // pass is not sent.
                    for (int j = 0; j < virtualHeads[i].numNozzle; j++)
                        zeroData.Memory.Slice(0, (int)virtualHeads[i].bandByteWidth).CopyTo(virtualHeads[i].bandData[j].Memory);


                }
            }


        }

        /// <summary>
        /// Zeroes every head regardless of selection.
        /// </summary>
        public void SetBlankBand()
        {
            foreach (var vh in virtualHeads)
            {
                for (int j = 0; j < vh.numNozzle; j++)
					zeroData.Memory.Slice(0, (int)vh.bandByteWidth).CopyTo(vh.bandData[j].Memory);
            }
              
        }

        /// <param name="offset">>=0</param>
        public bool MoveVhOffset(int offset)
        {
            bool b = true;
            // All heads move by the same offset, so totalHeight stays valid. A false return means
            // some head went negative, but every head is still moved.
            topNozzle = int.MaxValue;
            startNozzle = int.MinValue;
            for (int i = 0; i < virtualHeads.Count; i++)
            {
                b &= virtualHeads[i].MoveLocation(offset);
                if (this.topNozzle > this.virtualHeads[i].Location)
                    topNozzle = this.virtualHeads[i].Location;
                if (this.virtualHeads[i].Location + (this.virtualHeads[i].numNozzle - 1) * this.virtualHeads[i].nozzleStep > this.startNozzle)
                    this.startNozzle = this.virtualHeads[i].Location + (this.virtualHeads[i].numNozzle - 1) * this.virtualHeads[i].nozzleStep;
            }
            return b;
        }
    }

    }
