/*
 * Keeps the latest latency samples in a fixed-size FIFO that drops the oldest, ignores negative
 * values and reports the nearest-rank 95th percentile.
 */
using System;
using System.Collections.Generic;
namespace ULTRAKILL.Bloodlink.Networking;
public sealed class LatencyWindow
{
 private readonly Queue<int> samples;private readonly int capacity;
 public LatencyWindow(int capacity=128){if(capacity<1)throw new ArgumentOutOfRangeException(nameof(capacity));this.capacity=capacity;samples=new Queue<int>(capacity);}
 public int Count=>samples.Count;
 public void Add(int milliseconds){if(milliseconds<0)return;while(samples.Count>=capacity)samples.Dequeue();samples.Enqueue(milliseconds);}
 /// <summary>
 /// With 10 samples, ceil(9.5)-1 = 9, so the largest sample is returned. With no samples, the
 /// result is 0.
 /// </summary>
 public int Percentile95 { get { if(samples.Count==0)return 0;var sorted=new List<int>(samples);sorted.Sort();int index=(int)Math.Ceiling(sorted.Count*0.95)-1;return sorted[Math.Max(0,Math.Min(index,sorted.Count-1))]; } }
 public void Clear()=>samples.Clear();
}
