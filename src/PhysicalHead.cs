/*
 * Maps the rows of virtual-head band data onto the nozzles of one physical print head, pass by
 * pass. PhysicalHeadInfo and VirtualHeadInfo parse comma-separated geometry from XML settings, and
 * PhysicalHead builds on the first. PhysicalHead keeps a per-channel list of nozzle slots, each
 * holding a band buffer or a shared zero buffer, and a base line that positions the head on the
 * job. The expected order is to construct the head, set its base line with SetHeadPosition, and
 * optionally set the last-channel position. Then, for each pass, call ArrangeVirtualHead (or
 * RepeatCurrentBand, which reuses the last accepted offset) and advance with ProceedPass.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace WPS_DLL
{
    /// <summary>
    /// Shared state across calls is baseLine, prevBaseDiff and nozzleData: the arrange methods read
    /// baseLine and fill nozzleData, while ProceedPass moves baseLine.
    /// </summary>
    public class PhysicalHead : PhysicalHeadInfo
    {
        /// <summary>
        /// Requested size, in bytes, of the zero buffer rented in the constructor.
        /// </summary>
        public ulong bandByteSize;
        public int lastChannelLocation
        {
            get;
            private set;
        } 

        /// <summary>
        /// One zero-filled buffer shared by every empty nozzle slot in all channels.
        /// </summary>
        public IMemoryOwner<byte> zeroData
        {
            get;
            private set;
        }

        /// <summary>
        /// Rows the head spans, taken over all channels, in nozzle-step units; see the constructor
        /// for an example.
        /// </summary>
        public int totalNozzleHeight
        {
            get;
            private set;
        }
        /// <summary>
        /// Line of the head's top row, with rows passPf lines apart; e.g. baseLine 100, height 12
        /// and passPf 2 give 100 - 11*2 = 78.
        /// </summary>
        public int headStart
        {
            get { return baseLine - (totalNozzleHeight - 1) * passPf; }
        }

        /// <summary>
        /// Indexed [channel][nozzle], both zero-based; each entry is the buffer that nozzle prints
        /// in the current pass.
        /// </summary>
        public List<List<IMemoryOwner<byte>>> nozzleData
        {
            get;
            private set;
        } = new List<List<IMemoryOwner<byte>>>();

        public List<List<IMemoryOwner<byte>>> blankBand
        {
            get;
            private set;
        } = new List<List<IMemoryOwner<byte>>>();

        private MemoryPool<byte> pool = MemoryPool<byte>.Shared;
        public int resolutionMultiply = 1;
        /// <summary>
        /// Set only by ProceedPass when the last channel reaches the job height; nothing in this
        /// class resets it.
        /// </summary>
        public bool isFinal
        {
            get;
            private set;
        } = false;
        public int headPosition = -1;

        /// <summary>
        /// Starts at -1 and stays there until SetHeadPosition is called; ProceedPass adds each feed
        /// to it.
        /// </summary>
        public int baseLine
        {
            get;
            private set;
        } = -1;
        /// <summary>
        /// Int32.MinValue acts as a sentinel so that the first ArrangeVirtualHead call does not
        /// count as a repeat of an earlier offset.
        /// </summary>
        private int prevBaseDiff = Int32.MinValue;

        private int virtualNozzleTop;
        private int virtualNozzleStart;
        private int passPf;

        private bool edgeProcess = false;

        public PhysicalHead(XmlPhysicalHead physicalHead, int passPF, ulong bandByteWidth) : base(physicalHead)
        {
            lastChannelLocation = -1;
            bandByteSize = bandByteWidth;
            passPf = passPF;

            // Shared-pool buffers can be longer than requested; the fill below clears the whole
            // Memory, not just bandByteSize bytes.
            this.zeroData = pool.Rent((int)bandByteSize);
            // A rented buffer may hold a previous user's bytes.
            this.zeroData.Memory.Span.Fill(0);
            for (int iCh = 0; iCh < numberOfChannel; iCh++)
            {
                this.nozzleData.Add(new List<IMemoryOwner<byte>>());
                this.blankBand.Add(new List<IMemoryOwner<byte>>());

                for (int iNozzle = 0; iNozzle < numberOfNozzle[iCh]; iNozzle++)
                {
                    // Every nozzle slot starts out holding the one shared zero buffer.
                    this.blankBand[iCh].Add(zeroData);
                    this.nozzleData[iCh] = blankBand[iCh];
                }

                // Example: location 2, four nozzles and step 3 give 2 + 3*3 + 1 = 12 rows; the
                // largest value over all channels is kept.
                totalNozzleHeight = Math.Max(location[iCh] + ((numberOfNozzle[iCh] - 1) * nozzleStep[iCh])  +1 , totalNozzleHeight);
            }
        }

        public void SetHeadPosition(int startLine)
        {
            baseLine = startLine;
        }

        // 最終行の行を再設定
        public void SetLastHeadPosition(int lastHeadLine)
        {
            lastChannelLocation = lastHeadLine;
        }

        /// <summary>
        /// outChannel is 1-based; the result is a 1-based nozzle number or -1. The passPf parameter
        /// hides the field of the same name.
        /// </summary>
        public int GetNozzleFromLine(int outChannel, int line, int passPf)
        {
            int nozzle = -1;

            int location = this.location[outChannel - 1];
            // Top nozzle line of the channel: the base line, minus the channel offset scaled by
            // passPf/nozzleStep (multiplied first, then integer-divided), minus the span of the
            // remaining nozzles.
            int topline = baseLine - location * passPf / nozzleStep[outChannel - 1] - (numberOfNozzle[outChannel-1]-1)*passPf;
            int diffLine = line - topline;
            // Only lines on the channel's nozzle grid, one nozzle every passPf lines, map to a
            // nozzle; lines above the top nozzle or between grid steps return -1.
            if (diffLine >= 0 && diffLine % passPf == 0)
            {
                nozzle = diffLine / passPf + 1;
                if (nozzle > numberOfNozzle[outChannel - 1])
                    nozzle = -1;                    
            }

            return nozzle;
        }

        // 追従型に対応 bandBase理、base行を踏まえてVH座標をベッド位置に再配置
        public bool ArrangeVirtualHead(int headBlockBase, List<VirtualHead> virtuals, bool forceExec = false)
        {
            bool hit = false;
            int dif = headBlockBase - baseLine;
            // If the offset from the band base matches the one last placed, the slots are kept as
            // they are and true is returned without rebuilding; forceExec bypasses this.
            if (dif == prevBaseDiff && !forceExec)
            {
                hit = true;
            }
            else if (dif % passPf == 0)
            {                
                // Offsets that are not a multiple of passPf return false and leave both the slots
                // and prevBaseDiff unchanged.
                prevBaseDiff = dif;

                dif = dif / passPf;
                for (int iCh = 0; iCh < numberOfChannel; iCh++)
                {
                    // All slots go back to the zero buffer, so nozzles that no virtual head
                    // reaches print nothing.
                    for (int i = 0; i < nozzleData[iCh].Count; i++)
                        nozzleData[iCh][i] = zeroData;
                }

                foreach (VirtualHead vh in virtuals)
                {
                  
                    // hit is cleared for each head, so the value returned reports whether the last
                    // entry in virtuals was placed.
                    hit = false;
                    // A head is placed only if it has a 1-based output channel and a pitch no
                    // finer than the physical one, and only if its top sits on the physical nozzle
                    // grid (checked next).
                    if (vh != null && vh.outChannel != 0 && vh.nozzleStep >= nozzleStep[vh.outChannel-1])
                    {
                        int topDiff =  vh.Location - location[vh.outChannel-1];
                        if (topDiff % nozzleStep[vh.outChannel-1] == 0)
                        {                        
                            int loc = vh.Location + dif - location[vh.outChannel-1] ;
                            // 行上げと、ノズルの垂れ下がりを反映させる

                            loc = numberOfNozzle[vh.outChannel-1] * nozzleStep[vh.outChannel-1] - loc ;
                            int bandLine = vh.GetStartLine(headBlockBase, passPf); 

                            for (int i = 0; i < vh.numNozzle; i++)
                            {
                                // Virtual nozzle i lies i*passPf*vh.nozzleStep/physicalStep lines
                                // below the start line; e.g. pitch 2 over physical pitch 1 with
                                // passPf 2 gives offsets 0, 4, 8.
                                int nozzle = GetNozzleFromLine(vh.outChannel, bandLine + i * passPf * vh.nozzleStep / nozzleStep[vh.outChannel-1], passPf);

                                // Lines that fall off the head get -1 and are skipped; placed
                                // slots hold a reference to the head's band buffer, and nothing is
                                // copied.
                                if (nozzle > 0)
                                    nozzleData[vh.outChannel-1][nozzle - 1] = vh.bandData[i];

                            }
                            hit = true;
                        }
                    }
                }
            }
            return hit;
        }

        public bool RepeatCurrentBand(int headBlockBase, List<int> planeSelection, List<VirtualHead> virtuals)
        {
            bool hit = false;
            // Reuses the offset stored by the last accepted ArrangeVirtualHead instead of
            // recomputing it from headBlockBase.
            int dif = prevBaseDiff;
            if (dif % passPf == 0)
            {
                dif = dif / passPf;
                for (int iCh = 0; iCh < numberOfChannel; iCh++)
                {
                    for (int i = 0; i < nozzleData[iCh].Count; i++)
                        nozzleData[iCh][i] = zeroData;
                }

                foreach (VirtualHead vh in virtuals)
                {
                    hit = false;
                    // Only virtual heads whose input channel is listed in planeSelection are
                    // placed again; their slots go back to zero.
                    if (vh != null && vh.outChannel != 0 && planeSelection.Contains(vh.inChannel))
                    {
                        // A head that fails the pitch or grid check is skipped, as in
                        // ArrangeVirtualHead.
                        if (vh.nozzleStep < nozzleStep[vh.outChannel-1])
                            continue;
                        int topDiff = vh.Location - location[vh.outChannel - 1];
                        if (topDiff % nozzleStep[vh.outChannel-1] != 0)
                            continue;

                        int loc = vh.Location + dif - location[vh.outChannel - 1];
                        // 行上げと、ノズルの垂れ下がりを反映させる

                        loc = numberOfNozzle[vh.outChannel - 1] * nozzleStep[vh.outChannel - 1] - loc;
                        int bandLine = vh.GetStartLine(headBlockBase, passPf);

                        for (int i = 0; i < vh.numNozzle; i++)
                        {
                            // Here each virtual nozzle advances by passPf lines: start line S
                            // gives S, S+2, S+4 when passPf is 2.
                            int nozzle = GetNozzleFromLine(vh.outChannel, bandLine + i * passPf, passPf);

                            if (nozzle > 0)
                                nozzleData[vh.outChannel - 1][nozzle - 1] = vh.bandData[i];

                        }
                        hit = true;
                    }
                }
            }
            return hit;
        }

        // bandbase からヘッド位置を更新
        public int ProceedPass(int headBlockBase, int feedDot, int jobHeight)
        {
            int ret = 0;
            // データバンドが1pass分に足りていない
            if (baseLine > headBlockBase)
            {
                // The band does not yet cover the head, so the feed is reduced to its remainder
                // modulo passPf.
                ret = feedDot % passPf;
                edgeProcess = true;
            }
            // 最終行
            else if (lastChannelLocation >= 0 && baseLine - lastChannelLocation * passPf + feedDot >= jobHeight)
            {
                edgeProcess = true;
                isFinal = true;

                // Example: baseLine 100, lastChannelLocation 10, passPf 2 put the last channel at
                // 80. With jobHeight 95 and feedDot 21: remain 15, mod 1, rounded remain 14, so
                // the feed is 15.
                if (baseLine - (lastChannelLocation * passPf) < jobHeight)
                {
                    int remain = jobHeight - (baseLine - lastChannelLocation * passPf);
                    int mod = feedDot % passPf;
                    // Rounds remain down to a whole number of passPf steps, keeping the feed's
                    // position within the passPf grid via mod.
                    int ceilRemain = (remain / passPf) * passPf;

                    ret = ceilRemain + mod;

                }
                else
                    ret = feedDot % passPf;

            }
            // overflow処理
            else if (headBlockBase - baseLine < feedDot)
            {
                // Limits the feed so the base line stops at the band base; e.g. band base 130,
                // baseLine 115 and feedDot 21 give 15.
                ret = headBlockBase - baseLine;
                edgeProcess = false;
            }
            else
            {
                ret = feedDot;
                edgeProcess = false;
            }

            // Every branch moves baseLine by exactly the value returned, so callers can use the
            // result as the actual feed.
            baseLine += ret;
            return ret;
        }
    }

    // 仮想ヘッド情報
    public class VirtualHeadInfo
    {
        public int numNozzle;
        public int nozzleStep;
        public int overlapNzl;
        public int _location;
        public int crOffset;
        public Dictionary<string,EffectInfo> effectDataTable;
        public List<string> effectIndexTable;

        public VirtualHeadInfo()
        {
            effectDataTable = new Dictionary<string, EffectInfo>();
            effectIndexTable = new List<string>();
        }

        public VirtualHeadInfo(XmlVirtualHead xVH)
        {
            // Expects at least five integers, in this order: nozzle count, step, overlap,
            // location, CR offset. Fewer fields throw IndexOutOfRangeException, and non-numbers
            // throw FormatException.
            string[] setting = xVH.items.Split(',');
            numNozzle = Int32.Parse(setting[0]);
            nozzleStep = Int32.Parse(setting[1]);
            overlapNzl = Int32.Parse(setting[2]);
            _location = Int32.Parse(setting[3]);
            crOffset = Int32.Parse(setting[4]);

            effectDataTable = new Dictionary<string, EffectInfo>();
            foreach( string val in xVH.xmlEffectDataTable)
            {
                // The first field is the key, and the remaining fields are rejoined with commas
                // for EffectInfo to parse.
                string[] fields = val.Split(',');
                string name = fields[0];
                EffectInfo info = new EffectInfo( String.Join(",", fields.Skip(1)));
                // Dictionary.Add throws ArgumentException on a duplicate effect name.
                effectDataTable.Add(name, info);
               
            }

            effectIndexTable = new List<string>();
            // An empty index string gives an empty list rather than a list holding one empty
            // entry.
            if ( xVH.xmlEffectIndexTable != "")
                effectIndexTable.AddRange( xVH.xmlEffectIndexTable.Split(','));
        }

        public VirtualHeadInfo(VirtualHeadInfo source)
        {
            numNozzle = source.numNozzle;
            nozzleStep = source.nozzleStep;
            overlapNzl = source.overlapNzl;
            _location = source._location;
            crOffset = source.crOffset;
            // The containers are new, so adding or removing entries in the copy leaves the
            // source's tables unchanged.
            effectDataTable = new Dictionary<string, EffectInfo>(source.effectDataTable);
            effectIndexTable = new List<string>( source.effectIndexTable);
        }
    }

    // 物理ヘッド情報
    public class PhysicalHeadInfo
    {
        public int resolution;
        public int numberOfChannel;
        public int reverseFeed
        {
            get;
            private set;
        }
        public List<int> numberOfNozzle;
        public List<int> location;
        public List<int> nozzleStep;
        public int orgLastChannelPosition
        {
            get;
            private set;
        }
        public int baseNumNozzle;

        public PhysicalHeadInfo()
        {
            numberOfNozzle = new List<int>();
            location = new List<int>();
            nozzleStep = new List<int>();
            baseNumNozzle = 0;
        }

        /// <summary>
        /// Every channel gets the same nozzle count, location 0 and step 1.
        /// </summary>
        public PhysicalHeadInfo(int channels, int nozzles, int reverseFeed)
        {
            numberOfChannel = channels;
            numberOfNozzle = new int[channels].ToList();
            for (int i = 0; i < channels; i++)
                numberOfNozzle[i] = nozzles;
            location = new int[channels].ToList();
            nozzleStep = new int[channels].ToList();
            for (int i = 0; i < channels; i++)
                nozzleStep[i] = 1;
            this.reverseFeed = reverseFeed;

        }

        public PhysicalHeadInfo(XmlPhysicalHead condition)
        {
            // The first three values are required: resolution, channel count and last-channel
            // position. Base nozzle count and reverse feed are optional, and reverse feed stays 0
            // when absent.
            string[] common = condition.commonSet.Split(',');
            resolution = Int32.Parse(common[0]);
            numberOfChannel = Int32.Parse(common[1]);
            orgLastChannelPosition = Int32.Parse(common[2]);
            if (common.Length > 3)
                baseNumNozzle = Int32.Parse(common[3]);
            if (common.Length > 4)
                reverseFeed = Int32.Parse(common[4]);


            // List lengths are not checked against numberOfChannel; PhysicalHead indexes them by
            // channel, so each list needs at least that many entries.
            numberOfNozzle = new List<int>();
            numberOfNozzle.AddRange(Array.ConvertAll(condition.numChannelNozzle.Split(','), Int32.Parse));
            location = new List<int>();
            location.AddRange(Array.ConvertAll(condition.location.Split(','), Int32.Parse));
            nozzleStep = new List<int>();
            nozzleStep.AddRange(Array.ConvertAll(condition.nozzleStep.Split(','), Int32.Parse));
        }
    }
}
