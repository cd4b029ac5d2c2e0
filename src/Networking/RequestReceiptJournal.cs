using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;

namespace ULTRAKILL.Bloodlink.Networking
{
    // One request ID owns one recorded result within its bounded peer scope. A repeated request
    // receives the payload that was recorded once instead of being applied again after a lost response.
    public sealed class RequestReceiptJournal {
                readonly int capacity; readonly Dictionary<ulong,byte[]> receipts=new Dictionary<ulong,byte[]>(); readonly Queue<ulong> order=new Queue<ulong>();
        public RequestReceiptJournal(int capacity=32768){if(capacity<1)throw new ArgumentOutOfRangeException("capacity");this.capacity=capacity;}
        /// <summary>
        /// Player in the high 32 bits, sequence in the low 32.
        /// </summary>
        static ulong Key(uint player,uint sequence){return ((ulong)player<<32)|sequence;}
        public bool TryGet(uint player,uint sequence,out byte[] payload){return receipts.TryGetValue(Key(player,sequence),out payload);}
        /// <summary>
        /// Re-recording a key replaces its payload but keeps its queue slot, so eviction stays
        /// oldest-first by first recording. The array is stored as given.
        /// </summary>
        public void Record(uint player,uint sequence,byte[] payload){if(player==0||sequence==0||payload==null)throw new ArgumentException("A receipt needs an owner, request sequence and payload.");ulong key=Key(player,sequence);if(!receipts.ContainsKey(key))order.Enqueue(key);receipts[key]=payload;while(order.Count>capacity)receipts.Remove(order.Dequeue());}
        /// <summary>
        /// Rotates the whole queue once, keeping the relative order of other players' keys.
        /// </summary>
        public void Remove(uint player){int count=order.Count;for(int i=0;i<count;i++){ulong key=order.Dequeue();if((uint)(key>>32)==player)receipts.Remove(key);else order.Enqueue(key);}}
        public void Clear(){receipts.Clear();order.Clear();}
    }
}
