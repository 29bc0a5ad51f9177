/*
 * Reads a firmware file into one flat byte array and a table of segments. Files ending in "hex"
 * are parsed as Intel HEX, MotorolaHexFormatDecode parses S-records, and any other file is taken
 * raw as one segment at address 0. While parsing, data bytes are appended to lbyData, and each
 * record whose address does not follow the previous one opens a new segment recording its flash
 * address, offset in the array, length and byte-sum checksum. For some MCU names, segments are
 * padded with 0xFF to 4, 8 or 16 bytes. Both decoders share the reader and list opened and cleared
 * by decode_init and closed by decode_uninit.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;
using GARLATIX;

namespace TargetFile_SegProcess
{
    /// <summary>
    /// Four parallel lists indexed by segment number; Len for a segment is appended only when the
    /// next one opens, or after the loop for the last, so during parsing Len holds one entry fewer
    /// than flashAddr.
    /// </summary>
    public class SegsInfo
    {
        public List<uint> flashAddr = new List<uint>();
        public List<uint> Offset = new List<uint>();
        public List<uint> Len = new List<uint>();
        public List<uint> CheckSum = new List<uint>();
    }

    public class TargetFile_Process
    {
        List<Byte> lbyData;
        FileStream fs;
        System.IO.StreamReader HexReader;
        NumberStyles number_style;
        public TargetFile_Process()
        {
            lbyData = new List<byte>();
        }
        /// <summary>
        /// Returns 1 after logging when the file cannot be opened, 0 otherwise; on success the
        /// reader is ready and lbyData and every list in info are empty.
        /// </summary>
        int decode_init(string filename, SegsInfo info)
        {
            //读取HEX文件到内存，并通过数据解析出FLASH数据、FLASH地址、FLASH长度数据
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing.
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);       //获取文件输入流
            }
            catch
            {
                MainForm.MainForm1.LogInfo("文件路径不正确或文件无效！", MainForm.InfoColor.Red);
                return 1;
            }
            HexReader = new System.IO.StreamReader(fs);
            //处理后数据
            lbyData.Clear();                //Flash数据。
            info.flashAddr.Clear();                     //Flash地址
            info.Offset.Clear();
            info.Len.Clear();
            info.CheckSum.Clear();
            number_style = NumberStyles.HexNumber;
            return 0;
        }
        /// <summary>
        /// Uses HexReader and fs from decode_init, so it belongs only after a successful
        /// decode_init.
        /// </summary>
        int decode_uninit()
        {
            //关闭流
            HexReader.Close();            //关闭流
            HexReader.Dispose();
            fs.Close();
            fs.Dispose();//释放资源     
            return 0;
        }
        /// <summary>
        /// Takes the payload two hex characters at a time; each byte is appended to lbyData and
        /// added to the uint checksum of segment nItemIdx. For "0AFF" that adds 10 and 255, 265 in
        /// all.
        /// </summary>
        void decode_data(string HexChar, SegsInfo info, int nItemIdx)
        {
            byte by = 0;
            for (int i = 0; i < HexChar.Length; i += 2)
            {
                by = (byte)Int16.Parse(HexChar.Substring(i, 2), number_style);
                lbyData.Add(by);
                info.CheckSum[nItemIdx] += by;
            }
        }
        /// <summary>
        /// Opens segment nItemIdx at curAddr with checksum 0 and closes the one before it: its Len
        /// runs from its start to prevAddr + preLen, and the new Offset follows it in the array.
        /// For a segment from 0x08000000 whose last record is 16 bytes at 0x08000010, Len is 0x20
        /// and the next Offset is the previous Offset plus 0x20.
        /// </summary>
        void decode_info(uint curAddr, uint prevAddr, uint preLen, SegsInfo info, int nItemIdx) 
        {
            info.flashAddr.Add(curAddr);
            info.CheckSum.Add(0);
            if (nItemIdx == 0)
            {
                info.Offset.Add(0);
            }
            else
            {
                info.Len.Add(prevAddr + preLen - info.flashAddr[nItemIdx - 1]);
                info.Offset.Add(info.Offset[nItemIdx - 1] + info.Len[nItemIdx - 1]);
            }
        }

        /// <summary>
        /// Gives the address width in hex characters for S1, S2 and S3 (16, 24 and 32 bits); every
        /// other type returns -1, which the caller uses to skip the line.
        /// </summary>
        int srec_get_charaddrlen(UInt32 type)
        {
            int addrlen = 4;
            switch (type)
            {
                case 1:
                    addrlen = 4;
                    break;
                case 2:
                    addrlen = 6;
                    break;
                case 3:
                    addrlen = 8;
                    break;
                default:
                    addrlen = -1;
                    break;
            }
            return addrlen;
        }

        public int IntelHexFormatDecode(string filename, ref byte[] dataArray, SegsInfo info) 
        {
            // The extension test is case-sensitive, so a name ending in ".HEX" takes the
            // raw-binary path below.
            if (filename.Substring(filename.LastIndexOf(".") + 1) == "hex")
            {
                UInt32 flashAddr = 0;
                UInt32 SegBaseAddr = 0;
                UInt32 LinearBaseAddr = 0;
                UInt32 recordAddr = 0;
                byte prevLen = 0;
                byte curLen = 0;
                int nItem = 0;
                int ret = 0;

                ret = decode_init(filename, info);
                if (ret != 0)
                    return ret;
                #region
                while (true)
                {
                    string HexRecord = HexReader.ReadLine();
                    if (HexRecord == null)
                    {
                        break;
                    }
                    // Matches the end-of-file record ":00000001FF", and is checked before the ':'
                    // test. A blank line is skipped by that test.
                    if (HexRecord.StartsWith(":00000001"))
                    {
                        break;
                    }
                    if (!HexRecord.StartsWith(":"))
                    {
                        continue;
                    }
                    // Only the low digit of the record type is looked at. Type 02 puts its value
                    // times 16 into SegBaseAddr, type 04 its value shifted 16 into LinearBaseAddr,
                    // and both are added to each data address. The payload skips the 9 header
                    // chars and the 2 checksum chars: ":020000040800F2" gives 0x0800 and a base of
                    // 0x08000000.
                    if (HexRecord.Substring(8, 1) == "2")
                    {
                        //拓展段基址记录，指示紧跟其后的数据段的内存地址的起始地址
                        SegBaseAddr = UInt32.Parse(HexRecord.Substring(9, HexRecord.Length - 11), number_style) << 4;
                    }
                    else if (HexRecord.Substring(8, 1) == "4")
                    {
                        LinearBaseAddr = UInt32.Parse(HexRecord.Substring(9, HexRecord.Length - 11), number_style) << 16;
                    }
                    else if (HexRecord.Substring(8, 1) == "0" || HexRecord.Substring(8, 1) == "1")
                    {
                        // Characters 3 to 6 hold the 16-bit address field; both bases are added to
                        // it.
                        recordAddr = UInt32.Parse(HexRecord.Substring(3, 4), number_style);
                        recordAddr = recordAddr + SegBaseAddr + LinearBaseAddr;
                        // A new segment opens on the first data record, or when this address is
                        // not where the previous record ended; records that follow on directly
                        // extend the current segment.
                        if (nItem == 0 || !(flashAddr + prevLen == recordAddr))
                        {
                            //fill blank to align
                            UInt32 remainLen = (flashAddr + prevLen - (nItem == 0 ? 0 : info.flashAddr[nItem - 1]));
                            if((MainForm.MainForm1.SelectedMCU.MCUName == "HC32F420" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32F052/HC32A052") && remainLen % 4 != 0)
                            {
                                // remainLen is the length so far of the segment being closed; the
                                // 0xFF bytes are appended to lbyData and added to prevLen, so
                                // decode_info records the padded length. A 0x1E-byte segment gets
                                // two bytes and a Len of 0x20.
                                byte pendChar = (byte)(4 - remainLen % 4);
                                prevLen += pendChar;
                                while(pendChar != 0)
                                {
                                    lbyData.Add(0xff);
                                    pendChar--;
                                }
                            }
                            // Same padding to a multiple of 16 for these three names, and to 8 for
                            // HC32F175 below; names are compared exactly.
                            if ((MainForm.MainForm1.SelectedMCU.MCUName == "HC32L18xxAxx/HC32L16xxAxx" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32L18xxCxx/HC32L16xxCxx" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32L12xxAxx") && remainLen % 16 != 0)
                            {
                                byte pendChar = (byte)(16 - remainLen % 16);
                                prevLen += pendChar;
                                while (pendChar != 0)
                                {
                                    lbyData.Add(0xff);
                                    pendChar--;
                                }
                            }
                            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F175" && remainLen % 8 != 0)
                            {
                                byte pendChar = (byte)(8 - remainLen % 8);
                                prevLen += pendChar;
                                while (pendChar != 0)
                                {
                                    lbyData.Add(0xff);
                                    pendChar--;
                                }
                            }
                            // Called before nItem is incremented, so nItem is the index of the new
                            // segment.
                            decode_info(recordAddr, flashAddr, prevLen, info, nItem);
                            nItem++;
                        }
                        string HexChar = HexRecord.Substring(9, HexRecord.Length - 11);
                        decode_data(HexChar, info, (nItem - 1));
                        // Two text characters per byte; this length is taken from the payload
                        // text, not from the record's own count field.
                        curLen = (byte)(HexChar.Length / 2);
                        flashAddr = recordAddr;
                        prevLen = curLen;
                    }
                }
                //检查最后一个数据是否需要填充0xff对齐
                UInt32 remainLen1 = (flashAddr + prevLen - (nItem == 0 ? 0 : info.flashAddr[nItem - 1]));
                // The last segment is padded the same way, but into curLen, because the final Len
                // below is computed from curLen.
                if ((MainForm.MainForm1.SelectedMCU.MCUName == "HC32F420" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32F052/HC32A052") && remainLen1 % 4 != 0)
                {
                    byte pendChar = (byte)(4 - remainLen1 % 4);
                    curLen += pendChar;
                    while (pendChar != 0)
                    {
                        lbyData.Add(0xff);
                        pendChar--;
                    }
                }
                if ((MainForm.MainForm1.SelectedMCU.MCUName == "HC32L18xxAxx/HC32L16xxAxx" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32L18xxCxx/HC32L16xxCxx" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32L12xxAxx") && remainLen1 % 16 != 0)
                {
                    byte pendChar = (byte)(16 - remainLen1 % 16);
                    curLen += pendChar;
                    while(pendChar != 0)
                    {
                        lbyData.Add(0xff);
                        pendChar--;
                    }
                }
                if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F175" && remainLen1 % 8 != 0)
                {
                    byte pendChar = (byte)(8 - remainLen1 % 8);
                    curLen += pendChar;
                    while (pendChar != 0)
                    {
                        lbyData.Add(0xff);
                        pendChar--;
                    }
                }
                // Closes the last segment: its start is the last flashAddr entry and its end is
                // the last record's address plus curLen.
                info.Len.Add(recordAddr + curLen - info.flashAddr[info.flashAddr.Count - 1]);
                dataArray = lbyData.ToArray();
                decode_uninit();
                return 0;
                #endregion
            }
            else
            {
                try
                {
                    // The raw path reads the whole file and has no per-segment data; a failed read
                    // logs and returns 1.
                    dataArray = File.ReadAllBytes(filename);
                }
                catch 
                {
                    MainForm.MainForm1.LogInfo("文件路径不正确或文件无效！", MainForm.InfoColor.Red);
                    return 1;
                }
                if ((MainForm.MainForm1.SelectedMCU.MCUName == "HC32F420" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32F052/HC32A052") && dataArray.Length % 4 != 0)
                {
                    int remainLen = (4 - dataArray.Length % 4);
                    // Array.Resize grows the array and the loop writes 0xFF into the new tail: 10
                    // bytes for a 4-byte MCU become 12, with indices 10 and 11 set.
                    Array.Resize<byte>(ref dataArray, dataArray.Length + remainLen);
                    while(remainLen != 0)
                    {
                        dataArray[dataArray.Length - remainLen] = 0xff;
                        remainLen--;
                    }
                }
                if ((MainForm.MainForm1.SelectedMCU.MCUName == "HC32L18xxAxx/HC32L16xxAxx" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32L18xxCxx/HC32L16xxCxx" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32L12xxAxx") && dataArray.Length % 16 != 0)
                {
                    int remainLen = (16 - dataArray.Length % 16);
                    Array.Resize<byte>(ref dataArray, dataArray.Length + remainLen);
                    while (remainLen != 0)
                    {
                        dataArray[dataArray.Length - remainLen] = 0xff;
                        remainLen--;
                    }
                }
                if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F175" && dataArray.Length % 8 != 0)
                {
                    int remainLen = (8 - dataArray.Length % 8);
                    Array.Resize<byte>(ref dataArray, dataArray.Length + remainLen);
                    while (remainLen != 0)
                    {
                        dataArray[dataArray.Length - remainLen] = 0xff;
                        remainLen--;
                    }
                }
                // The whole padded file is described as a single segment at address 0 and offset
                // 0, with its checksum left at 0 rather than summed.
                info.flashAddr.Clear();
                info.flashAddr.Add(0x00000000);
                info.Offset.Clear();
                info.Offset.Add(0);
                info.Len.Clear();
                info.Len.Add((UInt32)(dataArray.Length));
                info.CheckSum.Clear();
                info.CheckSum.Add(0);
            }
            return 0;
        }
        /// <summary>
        /// Unlike the Intel path, this decoder checks no file extension and adds no padding.
        /// </summary>
        public int MotorolaHexFormatDecode(string filename, ref byte[] dataArray, SegsInfo info)
        {
            UInt32 addr = 0;
            UInt32 recordAddr = 0;
            byte prevLen = 0;
            byte curLen = 0;
            int nItem = 0;
            int ret = 0;
            int addrlen = 4;
            ret = decode_init(filename, info);
            if (ret != 0)
                return ret;
            #region
            while (true)
            {
                string HexRecord = HexReader.ReadLine();
                if (HexRecord == null)
                {
                    break;
                }
                if (!HexRecord.StartsWith("S"))
                {
                    continue;
                }
                // The record type is the single digit after 'S'.
                UInt32 recordType = UInt32.Parse(HexRecord.Substring(1, 1), number_style);
                if ((addrlen = srec_get_charaddrlen(recordType)) < 0)
                {
                    continue;
                }

                // The address starts after 'S', the type digit and the two-character byte count.
                recordAddr = UInt32.Parse(HexRecord.Substring(4, addrlen), number_style);
                if (nItem == 0 || !(addr + prevLen == recordAddr))
                {
                    decode_info(recordAddr, addr, prevLen, info, nItem);
                    nItem++;
                }
                // The payload follows the address; subtracting addrlen + 6 drops those four
                // leading characters and the two-character checksum. For an S1 line the data
                // starts at character 8.
                string HexChar = HexRecord.Substring(4 + addrlen, HexRecord.Length - addrlen - 6);
                decode_data(HexChar, info, (nItem - 1));
                curLen = (byte)(HexChar.Length / 2);
                addr = recordAddr;
                prevLen = curLen;
            }
            // The final segment is closed as in the Intel path.
            info.Len.Add(recordAddr + curLen - info.flashAddr[info.flashAddr.Count - 1]);
            dataArray = lbyData.ToArray();
            decode_uninit();
            return ret;
            #endregion
        }
    }
}
