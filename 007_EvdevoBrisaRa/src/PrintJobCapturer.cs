/*
 * Runs on a worker thread that exposes printers listed in queued PrintersMessage items as local
 * Windows printers and turns jobs printed to them into messages. For each listed printer it
 * creates a WMI TCP/IP printer port aimed at one shared loopback listener, plus a Win32_Printer on
 * the best-ranked driver that installs, and records the port's queue name. Jobs arrive as LPR
 * connections on that listener, where the queue name in the job command selects the connection,
 * printer and format. The data file is registered with the VirtualStreamSender and raised as a
 * PrintJobMessage through MessageReady. When Run ends it tries to delete its WMI objects, newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Evdevo.BrisaRa
{
  public class PrintJobCapturer : ThreadQueue<PrintersMessage>, IMessagePreparer
  {
    /// <summary>
    /// Registers each captured data file as a virtual stream, and the returned ID becomes
    /// PrintJobMessage.StreamID.
    /// </summary>
    private readonly VirtualStreamSender sender;

    public PrintJobCapturer(VirtualStreamSender sender)
      : base(CorePriority.BelowNormal, true, false, true)
    {
      this.sender = sender;
    }

    /// <summary>
    /// Carries both the initial RequestPrintersMessage and every PrintJobMessage.
    /// </summary>
    public event EventHandler<MessageEventArgs> MessageReady;

    protected override void Run()
    {
      // Pauses before the single printer request of this Run; PrintersMessage items are handled
      // whenever they appear in the queue.
      WaitUnlessStopping(10000);

      Extensions.RaiseEvent(this, this.MessageReady, new MessageEventArgs(new RequestPrintersMessage()));

      // Maps each port's queue name to its connection ID, printer ID and print format, filled when
      // a printer is created and read when a job names that queue.
      Dictionary<string, Tuple<Guid, string, PrintFormat>> printerMap = new Dictionary<string, Tuple<Guid, string, PrintFormat>>();

      // Every WMI port and printer created, in creation order, so the finally block can delete
      // them in reverse.
      List<ManagementObject> managementObjects = new List<ManagementObject>();

      // At most one accept is pending; null means none is in flight, and it is reset after each
      // connection is handled.
      IAsyncResult beginAcceptResult = null;
      Socket socket = null;

      // Built-in driver candidates with their format and tie-break priority, where 1 ranks ahead
      // of 2; names match case-insensitively, and a driver that fails to install is removed so
      // later printers skip it.
      var printerDriverPriorities = new Dictionary<string, Tuple<PrintFormat, int>>(StringComparer.OrdinalIgnoreCase)
      {
        {"Microsoft XPS Class Driver", Tuple.Create(PrintFormat.Xps, 1)},
        {"Microsoft PS Class Driver", Tuple.Create(PrintFormat.PostScript, 1)},
        {"Microsoft PCL6 Class Driver", Tuple.Create(PrintFormat.PclXl, 1)},
        {"KONICA MINOLTA C353 Series XPS", Tuple.Create(PrintFormat.Xps, 2)},
        {"KONICA MINOLTA C451 XPS", Tuple.Create(PrintFormat.Xps, 2)},
        {"KONICA MINOLTA C650/C550 XPS", Tuple.Create(PrintFormat.Xps, 2)},
        {"KONICA MINOLTA mc4650 XPS", Tuple.Create(PrintFormat.Xps, 2)},
        {"KONICA MINOLTA pp4650 XPS", Tuple.Create(PrintFormat.Xps, 2)},
        {"KONICA MINOLTA pp5650 XPS", Tuple.Create(PrintFormat.Xps, 2)},
        {"HP LaserJet", Tuple.Create(PrintFormat.PclXl, 2)},
        {"HP LaserJet 2300 PCL6 Class Driver", Tuple.Create(PrintFormat.PclXl, 2)},
        {"HP LaserJet 1200 Series PS (MS)", Tuple.Create(PrintFormat.PostScript, 2)},
        {"HP LaserJet 2300 Series PS", Tuple.Create(PrintFormat.PostScript, 2)},
      };

      try
      {
        while (!IsStopping)
        {
          // The listener exists only after the first printer is processed, and a new accept starts
          // only once the previous one is consumed; its callback just calls Signal to wake the
          // wait below.
          if (socket != null && beginAcceptResult == null)
            beginAcceptResult = socket.BeginAccept(a => this.Signal(), null);

          lock (SyncLock)
          {
            // Sleeps under SyncLock until stopping, a connection is ready, or a PrintersMessage is
            // queued; the loop rechecks, so a wake with nothing to do goes back to waiting.
            while (!IsStopping && (beginAcceptResult == null || !beginAcceptResult.IsCompleted) && GetQueueDepthLockless() == 0)
              Monitor.Wait(SyncLock);
          }

          for (PrintersMessage printersMessage; (printersMessage = TryDequeueItem()) != null;)
          {
            foreach (PrinterInfo printerInfo in printersMessage.Printers)
            {
              // One loopback listener on an OS-chosen port (port 0) serves every printer, so jobs
              // are told apart by queue name, not by port.
              if (socket == null)
              {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                socket.Listen(int.MaxValue);
              }

              // First ten hex characters of a new GUID, used as the LPR queue name and the
              // printerMap key.
              string uniquePortName = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 10);
              // The port and the printer share this name, which joins the printer name and the
              // participant name.
              string portDisplayName = string.Format("{0} ({1})", printerInfo.DisplayName, printersMessage.ServerPopulatedParticipantName);

              managementObjects.Add(WindowsClientExtensions.CreateAndPutWmiObject("Win32_TCPIPPrinterPort", new Dictionary<string, object>
              {
                {"Name", portDisplayName},
                {"HostAddress", ((IPEndPoint)socket.LocalEndPoint).Address.ToString()},
                {"PortNumber", ((IPEndPoint)socket.LocalEndPoint).Port},
                {"Queue", uniquePortName},
                {"Protocol", "2"},
                {"ByteCount", true},
                {"SNMPEnabled", false}
              }));

              // Ranks drivers, lowest score first. A built-in scores 10 times its format's index
              // in KnownGenericFormats plus its priority: formats [PostScript, Xps] give the PS
              // class driver 1 and the XPS class driver 11, while an unlisted format gives -10
              // plus priority, which Where drops. Compatible driver names score their list index
              // with the default format, so the first one (0) beats every built-in.
              var sortedCandidateTuples = printerDriverPriorities.Select(a => Tuple.Create(a.Key, a.Value.Item1, 10 * Array.IndexOf(printerInfo.KnownGenericFormats, a.Value.Item1) + a.Value.Item2))
                .Concat(printerInfo.KnownCompatibleDriverNames.Select((dn, i) => Tuple.Create(dn, default(PrintFormat), i)))
                .Where(a => a.Item3 >= 0).OrderBy(a => a.Item3);

              // OrderBy buffers all candidates before yielding the first, so removing from
              // printerDriverPriorities inside this loop does not disturb the enumeration.
              foreach (Tuple<string, PrintFormat, int> sortedCandidateTuple in sortedCandidateTuples)
              {
                try
                {
                  managementObjects.Add(WindowsClientExtensions.CreateAndPutWmiObject("Win32_Printer", new Dictionary<string, object>
                  {
                    {"DriverName", sortedCandidateTuple.Item1},
                    {"PortName", portDisplayName},
                    {"DeviceID", portDisplayName},
                    {"Shared", false},
                  }));

                  // Only a printer that was created gets a map entry; if every candidate fails,
                  // the port remains but printerMap has no entry for its queue name.
                  printerMap[uniquePortName] = Tuple.Create(printersMessage.ServerPopulatedConnectionID, printerInfo.PrinterID, sortedCandidateTuple.Item2);
                  break;
                }
                catch
                {
                  // Removing a name missing from the built-in table, such as a compatible driver,
                  // leaves the table unchanged.
                  printerDriverPriorities.Remove(sortedCandidateTuple.Item1);
                }
              }
            }
          }

          // Handles one accepted connection synchronously on this thread, following the LPR
          // receive-job sequence: job command with queue name, then control file, then data file.
          if (beginAcceptResult != null && beginAcceptResult.IsCompleted)
          {
            try
            {
              using (Socket acceptSocket = socket.EndAccept(beginAcceptResult))
              using (NetworkStream networkStream = new NetworkStream(acceptSocket))
              using (StreamReader streamReader = new StreamReader(networkStream))
              {
                var talkStage = 0;
                // Command byte each stage must start with; stages 2 and 4 carry raw file bytes and
                // have none.
                var expectedTalkBytes = new Dictionary<int, int>
                {
                  {0, 0x02}, // connect
                  {1, 0x02}, // control
                  {3, (byte)'\x03'}, // data
                };

                string personalName = null;
                byte[] controlDataBytes = null;
                Dictionary<char, string> controlDataDictionary = null;
                int dataLength = 0;

                while (!IsStopping)
                {
                  int expectedTalkByte;

                  if (expectedTalkBytes.TryGetValue(talkStage, out expectedTalkByte))
                  {
                    int actualTalkByte = networkStream.ReadByte();

                    // ReadByte returns -1 at end of stream, which also fails this check.
                    if (actualTalkByte != expectedTalkByte)
                      throw new InvalidOperationException("Expected LPR operation '" + expectedTalkByte + "' but received '" + actualTalkByte + "'");
                  }

                  // Stage 0: the rest of the job command line is the queue name.
                  if (talkStage == 0)
                  {
                    personalName = streamReader.ReadLine();
                  }
                  else if (talkStage == 1 || talkStage == 3)
                  {
                    // Stages 1 and 3: a line such as "120 name" sets dataLength to 120, and only
                    // the count before the first space is used.
                    KeyValuePair<string, string> sizeName = streamReader.ReadLine().SplitFirst(' ');

                    dataLength = int.Parse(sizeName.Key);
                  }
                  else
                  {
                    // Stages 2 and 4 read exactly dataLength bytes and then a zero terminator; the
                    // data file overwrites the control file, which is already parsed by then.
                    controlDataBytes = networkStream.ReadBytes(dataLength);

                    if (networkStream.ReadByte() != 0)
                      throw new InvalidOperationException("Expected end of data marker");
                  }

                  talkStage++;

                  // Acknowledges every stage with a zero byte, which the sender waits for before
                  // continuing.
                  networkStream.WriteByte(0);

                  if (talkStage == 3)
                  {
                    // After the control file, each line maps its first character to the remainder,
                    // so a line "Jreport" yields key 'J' with value "report".
                    controlDataDictionary = new StreamReader(new MemoryStream(controlDataBytes)).ReadLines().Select(a => new KeyValuePair<char, string>(a[0], a.Substring(1))).ToDictionary();
                  }
                  else if (talkStage == 5)
                  {
                    // After the data file, the queue name from stage 0 selects the printer; an
                    // unknown name throws and is traced below.
                    Tuple<Guid, string, PrintFormat> connectionIDPrinterIDFormat = printerMap[personalName];

                    Extensions.RaiseEvent(this, this.MessageReady, new MessageEventArgs(new PrintJobMessage
                    {
                      ConnectionID = connectionIDPrinterIDFormat.Item1,
                      PrinterID = connectionIDPrinterIDFormat.Item2,
                      Format = connectionIDPrinterIDFormat.Item3,
                      StreamID = sender.RegisterVirtualStream(Lazy.CreateResolved<Stream>(new MemoryStream(controlDataBytes))),
                      JobName = controlDataDictionary.TryGetValue('J'),
                    }));

                    // One job per connection, and leaving the using blocks closes the accepted
                    // socket.
                    break;
                  }
                }
              }
            }
            catch (Exception e)
            {
              // Errors end only this connection; the finally block clears beginAcceptResult so the
              // next pass starts a new accept.
              TypeTrace<Exception>.TraceException(e);
            }
            finally { beginAcceptResult = null; }
          }
        }
      }
      finally
      {
        socket.DisposeQuietly();

        // Reverse order deletes each printer before the port it was created on.
        foreach (ManagementObject managementObject in managementObjects.Reverse<ManagementObject>())
        {
          Proc proc = delegate { managementObject.Delete(); };

          proc.Try();

          managementObject.DisposeQuietly();
        }
      }
    }
  }
}
