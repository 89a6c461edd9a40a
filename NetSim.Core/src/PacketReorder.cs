using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace NetSim.Core
{
	/// <summary>
  /// Summary description for PacketReorder.
  /// </summary>
  public class PacketReorder
  {
    public PacketReorder()
    {
    }

    /// <summary>
    /// Keys are uint and are kept in plain unsigned order, not wrap-aware order. After a wrap,
    /// packets numbered just past zero sort before those near uint.MaxValue, so the scans below
    /// wrap their index modulo Count.
    /// </summary>
    private SortedList queuedPackets = new SortedList();
    private bool endOfData = false;
    private uint lastSeqNum;

    ///<summary>
    /// Called by the receiver thread. 
    /// </summary>
    /// <param name="packetSeqNum">sequence number of the data packet</param>
    /// <param name="data">the actual data</param>
    /// <param name="expectedSeqNum">the sequence number expected next</param>
    /// <param name="doNotReturnPacket">if true, only store the packet and do not return any data</param>
    /// <param name="lastPacketIn">has the end packet come through?</param>
    /// <param name="outData">data to be written to the app layer</param>
    /// <param name="lastDataOut">if true, the received app layer data is completed and there is no more data to be written to the app layer.</param>
    /// <returns>return the size of data written to app layer in 'outData'. </returns>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public int Add(uint packetSeqNum, byte[] data, uint expectedSeqNum, 
                   bool doNotReturnPacket, bool lastPacketIn, out byte[] outData, out bool lastDataOut)
    {
      outData = null;
      lastDataOut = false;

      // If this is the last packet record where the data ends.
      if (lastPacketIn)
      {
        endOfData = true;
        // The end is recorded before the old-packet check, so a resent final packet still marks
        // the end of the data.
        lastSeqNum = SeqNumIncrement(packetSeqNum, (uint)data.Length);
      }

      // If this is an old packet just ignore it
      if (SeqNumCompare(SeqNumIncrement(packetSeqNum, (uint)data.Length), expectedSeqNum) < 0)
        return 0;

      // store the packet; replace the one already there if it is smaller.
      // example: the stored data is: a b, then the next packet comes with: a b c d, replace a b with a b c d
      byte[] storedPacketData = (byte[])queuedPackets[packetSeqNum];
      // For duplicates of the same start number, only the longer copy is kept. Packets that
      // overlap but start at different numbers are kept side by side.
      if (storedPacketData != null)
      {
        if (data.Length > storedPacketData.Length)
          queuedPackets[packetSeqNum] = data;
      }
      else if (data.Length > 0)
      {
        // Zero-length data is never queued, so every stored entry covers at least one sequence
        // number.
        queuedPackets[packetSeqNum] = data;
      }

      int dataLength = 0;

      // Extract data if needed.
      if (!doNotReturnPacket)
        dataLength = ExtractData(expectedSeqNum, out outData);  //returns size of out data. 

      // Check if the data delivered so far reaches the end of the data
      if (endOfData)
      {
        // The result is the next expected number after this delivery, e.g. expected 100 with 20
        // bytes delivered gives 120.
        uint lastGoodSeqnumInBuffer = SeqNumIncrement(expectedSeqNum, (uint)dataLength);
        if (SeqNumCompare(lastSeqNum, lastGoodSeqnumInBuffer) <= 0)
          lastDataOut = true;
      }

      return dataLength;    // number of data can write to the app layer
    }

    /// <summary>
    /// <para>Compare seq1 to seq2. This method can handle wrap arounds.</para>
    /// <para>Sequences whose distance exceeds half the range of unsigned integer are treated as wrapped around.</para>
    /// </summary>
    /// <param name="seq1">first sequence</param>
    /// <param name="seq2">second sequence</param>
    /// <returns>
    /// => seq1 == seq2 			return 0
    /// if abs(seq1 - seq2) &lt;= 2147483647:
    ///		seq1 &lt; seq2 				return -1
    ///		seq1 &gt; seq2 				return 1
    /// else (wrapped around):
    ///		seq1 &gt; seq2		 		return -1
    ///		seq1 &lt; seq2 				return 1
    ///		
    ///		Ex1: seq1 = 21, seq2 = 19 => seq1 > seq2 because abs(21 - 19) = 2 &lt;= 2147483647
    /// </returns>
    public static int SeqNumCompare(uint seq1, uint seq2)
    {
      if (seq1 == seq2) return 0;

      uint diff = (seq1 < seq2) ? (seq2 - seq1) : (seq1 - seq2);

      if (diff <= int.MaxValue)	// diff is not more than 50% of the uint range.
        return (seq1 < seq2) ? -1 : 1;
      else  // wrapped around
        return (seq1 < seq2) ? 1 : -1;
    }

    /// <summary>
    /// Wraps by unsigned arithmetic in the default unchecked context, e.g. 4294967295 + 2 gives 1.
    /// </summary>
    public static uint SeqNumIncrement(uint seqNum, uint how) => seqNum + how;

    /// <summary>
    /// <para>Return the difference between first and last.</para>
    /// </summary>
    public static int SeqNumDifference(uint first, uint last)
    {
      // A negative result means last lies before first, e.g. first = 10 and last = 7 gives -3.
      return first <= last ? (int)(last - first) : (-1 - (int)(first - last) + 1);
    }


    /// <summary>
    /// <para>Calculates how far we can deliver from the given start sequence number</para>
    /// </summary>
    /// <param name="startSeqNum">beginning sequence</param>
    /// <returns>Number of bytes</returns>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public int Available(uint startSeqNum)
    {
      // The run starts at startSeqNum; a packet beginning at or before the reached point extends it.
      uint lastSeqNum = startSeqNum;

      // Go through all the queuedPackets
      for (int i = 0; i < queuedPackets.Count; ++i)
      {
        // Only packets that start at or before the reached point and reach beyond it extend the
        // run. The scan follows list order, so it does not wrap around.
        uint currentSeqNum = (uint)queuedPackets.GetKey(i);
        byte[] packetData = (byte[])queuedPackets.GetByIndex(i);

        uint lastAndNewSeqNum = SeqNumIncrement(currentSeqNum, (uint)(packetData.Length));

        // Increase the largest seqNum as long as there is no missing sequence.
        if (SeqNumCompare(currentSeqNum, lastSeqNum) <= 0 &&
          SeqNumCompare(lastSeqNum, lastAndNewSeqNum) < 0	)
          lastSeqNum = lastAndNewSeqNum;
      }

      return SeqNumDifference(startSeqNum, lastSeqNum);
    }

    /// <summary>
    /// Extracts the continuous data beginning at startSeqNum and removes it from the queue.
    /// </summary>
    /// <param name="startSeqNum">the sequence number to start from</param>
    /// <param name="data">the extracted data, or null if none</param>
    /// <returns>the output length</returns>
    private int ExtractData(uint startSeqNum, out byte[] data)
    {
      // Find the packet to start from
      int index = -1;
      for (int i = 0; i < queuedPackets.Count; ++i)
      {
        uint currentSeqNum = (uint)queuedPackets.GetKey(i);
        byte[] packetData = (byte[])queuedPackets.GetByIndex(i);

        // If startSeqNum is inside the range of the packet then we found the packet
        if (SeqNumCompare(currentSeqNum, startSeqNum) <= 0 && 
          SeqNumCompare(startSeqNum, SeqNumIncrement(currentSeqNum, (uint)packetData.Length)) < 0)
        {
          index = i;
          break;
        }
      }

      // If there is no index then there is no packet to be extracted
      if (index == -1)
      {
        data = null;
        return 0;
      }
      // Find how many continuous bytes we can extract
      int lengthBytesToExtract = GetContinuousBytesCount(index, startSeqNum);

      // A matching packet exists here, so the count is normally positive. This check still guards
      // the allocation below.
      if (lengthBytesToExtract == 0)
      {
        data = null;
        return 0;
      }

      // Extract the data
      data = new byte[lengthBytesToExtract];

      // Copy corresponding data
      int length = GetDataFrom(index, startSeqNum, data);   // copy data from the packets

      // Count should be the same as length
      System.Diagnostics.Debug.Assert(lengthBytesToExtract == length);

      return length;
    }


    /// <summary>
    /// <para>Copy all the available bytes for extraction and remove the consumed packets from the queue</para>
    /// </summary>
    /// <param name="index">The index of the Stream of bytes to begin copying from.</param>
    /// <param name="seqNumStart">the sequence number where the copy should start</param>
    /// <param name="data_out">destination array</param>
    /// <returns>How many bytes got copied</returns>
    private int GetDataFrom(int index, uint seqNumStart, byte[] data_out)
    {
      int totalLength = 0;
      uint currentSeqNum = seqNumStart;

      // Walks the same packets as GetContinuousBytesCount, in the same order, so the copied total
      // should match the count used to size data_out.
      for(;;)
      {
        // Packet and the data list
        uint packetSeqNum = (uint)queuedPackets.GetKey(index);
        byte[] packetData = (byte[])queuedPackets.GetByIndex(index);

        // If the packet should be extracted
        if (SeqNumCompare(packetSeqNum, currentSeqNum) <= 0) 
        {
          uint lastSeqNum = SeqNumIncrement(packetSeqNum, (uint)packetData.Length);

          if (SeqNumCompare(currentSeqNum, lastSeqNum) < 0) 
          {
            // Calculate the difference
            int firstIndex = (int)(currentSeqNum - packetSeqNum);

            // Copy calculated
            int length = packetData.Length - firstIndex;
            System.Buffer.BlockCopy(packetData, firstIndex, data_out, totalLength, length);

            // Increase the total length
            totalLength += length;

            // Increase the seq num
            currentSeqNum = SeqNumIncrement(currentSeqNum, (uint)length);
          }

          // Remove the packet from the queue
          queuedPackets.RemoveAt(index);

          // If there are no packets in the queue, no need to search anymore
          if (queuedPackets.Count == 0) break;

          // Calculate a new index
          index %= queuedPackets.Count;
        }
        else //not found
          break;
      }

      return totalLength;
    }


    /// <summary>
    /// <para>Calculate the total continuous byte count starting at the given packet and sequence number.</para>
    /// </summary>
    /// <param name="index">queued packet index to start from</param>
    /// <param name="seqNumStart">first sequence number</param>
    /// <returns>number of continuous bytes</returns>
    private int GetContinuousBytesCount(int index, uint seqNumStart)
    {
      int startIndex = index;
      int totalLength = 0;
      uint currentSeqNum = seqNumStart;

      for(;;)
      {		
        // Sequence number and packet byte data
        uint packetSeqNum = (uint)queuedPackets.GetKey(index);
        byte[] packetData = (byte[])queuedPackets.GetByIndex(index);

        // If the packet starts at or before the current sequence number, check it
        if (SeqNumCompare(packetSeqNum, currentSeqNum) <= 0)
        {
          uint lastSeqNum = SeqNumIncrement(packetSeqNum, (uint)packetData.Length);

          // Count the total length
          if (SeqNumCompare(currentSeqNum, lastSeqNum) < 0) 
          {
            int length = packetData.Length - (int)(currentSeqNum - packetSeqNum);
            totalLength += length;

            currentSeqNum = SeqNumIncrement(currentSeqNum, (uint)length);
          }

          // Go to the next packet
          index = ++index % queuedPackets.Count;

          // Stop when we are back at the beginning
          if (startIndex == index)	break;
        }
        else
        {
          // If the index packet is not the one containing the sequence number
          // then the current continuous sequence has been found
          break;
        }
      }

      return totalLength;
    }
  }
}
