using System;
namespace ULTRAKILL.Bloodlink.Networking {
// Network RTT/ping has no meaningful frame-to-frame precision, so the native
// value is sampled at most once per interval.
internal sealed class TimedLatencyCache {
    readonly double interval;
    double sampledAt;
    int value;
    bool sampled;
    /// <summary>
    /// The default interval of 0.10 s means the native ping is read at most ten times a second.
    /// </summary>
    internal TimedLatencyCache(double interval=.10){if(double.IsNaN(interval)||double.IsInfinity(interval)||interval<=0)throw new ArgumentOutOfRangeException("interval");this.interval=interval;}
    internal int Read(double now,Func<int> read){
        // A non-finite time never triggers a read. It returns the last sample, or 0 before any.
        if(double.IsNaN(now)||double.IsInfinity(now))return sampled?value:0;
        // It also resamples when the clock goes backwards. Negative native values read as 0.
        if(!sampled||now<sampledAt||now-sampledAt>=interval){value=Math.Max(0,read());sampledAt=now;sampled=true;}
        return value;
    }
}
}
