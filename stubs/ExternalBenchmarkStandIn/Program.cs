/*
 * Stand-in for the external benchmark programs. It takes their options and times a short prime
 * count on one thread or on all of them; the score is the work done per second.
 *   g_CinebenchCpu1Test=true | g_CinebenchCpuXTest=true | g_CinebenchGpuTest=true  -> prints "CB <score>"
 *   --cpu | --gpu <api>  -> prints its scores; it has no result site to upload to, so it prints
 *                           no result link and says why, as the real tool does when an upload fails.
 */
using System.Diagnostics;
using System.Globalization;

var all = Environment.ProcessorCount;
if (args.Any(a => a.StartsWith("g_Cinebench", StringComparison.Ordinal) && a.EndsWith("Test=true", StringComparison.Ordinal)))
{
    var threads = args.Contains("g_CinebenchCpuXTest=true") || args.Contains("g_CinebenchGpuTest=true") ? all : 1;
    Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"CB {Score(threads):0.00}"));
    return 0;
}

if (args.Contains("--cpu"))
    Console.WriteLine($"Single-Core Score {Score(1):0}\nMulti-Core Score {Score(all):0}");
else if (args.Contains("--gpu"))
    Console.WriteLine($"{args.SkipWhile(a => a != "--gpu").Skip(1).FirstOrDefault() ?? "OpenCL"} Score {Score(all):0}");
else
{
    Console.Error.WriteLine("Unknown test. Use --cpu, --gpu <api> or g_Cinebench<Cpu1|CpuX|Gpu>Test=true.");
    return 2;
}

Console.WriteLine("Upload failed: this stand-in has no result browser to upload to.");
return 0;

// Primes counted below a bound, on each thread, for a fixed time; score = primes per millisecond.
static double Score(int threads)
{
    var clock = Stopwatch.StartNew();
    long total = 0;
    Parallel.For(0, threads, new ParallelOptions { MaxDegreeOfParallelism = threads }, _ =>
    {
        long found = 0;
        for (var n = 2; clock.ElapsedMilliseconds < 500; n++)
        {
            var prime = true;
            for (var d = 2; d * d <= n; d++)
            {
                if (n % d == 0) { prime = false; break; }
            }

            if (prime) found++;
        }

        Interlocked.Add(ref total, found);
    });
    return total / clock.Elapsed.TotalMilliseconds;
}
