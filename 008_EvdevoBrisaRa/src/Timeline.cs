/*
 * Records named events stamped with the time since Start and renders them as a text timeline.
 * Start resets the list and begins timing, AddEvent stamps each name with the current reading,
 * Stop freezes the clock, and Render spaces events with "|" lines in proportion to the gaps
 * between them.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;

namespace Evdevo.BrisaRa
{
  public class Timeline
  {
    Stopwatch stopwatch;
    List<KeyValuePair<TimeSpan, string>> eventList;

    public void Start()
    {
      // Restarting after Stop is allowed and discards earlier events; only a timeline that is
      // still running is rejected.
      if ((stopwatch != null) && stopwatch.IsRunning)
      {
        throw new InvalidOperationException("Already running.");
      }

      eventList = new List<KeyValuePair<TimeSpan, string>>();
      stopwatch = Stopwatch.StartNew();
    }

    public void AddEvent(string eventName)
    {
      eventName.AssertArgumentNonNull();
      stopwatch.AssertNonNull();

      KeyValuePair<TimeSpan, string> pair = new KeyValuePair<TimeSpan, string>(stopwatch.Elapsed, eventName);
      eventList.Add(pair);
    }

    public void ClearEvents()
    {
      eventList.Clear();
    }

    public void Stop()
    {
      stopwatch.AssertNonNull();
      stopwatch.Stop();
    }

    public void Render(TextWriter writer)
    {
      writer.AssertArgumentNonNull();
      stopwatch.AssertNonNull();

      int lineCount = eventList.Count * 10;
      // For example, three events over 3 s give 30 lines and a 1,000,000-tick (0.1 s) interval, so
      // a 0.5 s gap draws five bars; both Max calls keep the divisor at least 1 when there are no
      // events or no elapsed time.
      long tickInterval = Math.Max(1L, stopwatch.Elapsed.Ticks / Math.Max(1, lineCount));

      TimeSpan previousElapsed = TimeSpan.Zero;
      writer.WriteLine("| {0} - Start", previousElapsed);

      foreach (KeyValuePair<TimeSpan, string> pair in eventList)
      {
        int ellipsisCount = (int)((pair.Key - previousElapsed).Ticks / tickInterval);
        for (int i = 0; i < ellipsisCount; i++)
        {
          writer.WriteLine("|");
        }

        writer.WriteLine("|- {0} ({1} since last) - {2}", pair.Key, pair.Key - previousElapsed, pair.Value);

        previousElapsed = pair.Key;
      }

      writer.WriteLine("| {0} ({1} since last) - End", stopwatch.Elapsed, stopwatch.Elapsed - previousElapsed);
    }
  }
}
