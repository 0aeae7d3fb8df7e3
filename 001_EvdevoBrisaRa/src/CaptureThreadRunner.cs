namespace Evdevo.BrisaRa;

using System;

public abstract class CaptureThreadRunner<TBoundaryMessage> : ThreadRunner, ICaptureStreamProducer, IMessagePreparer
  where TBoundaryMessage : CaptureStreamMessage, new()
{
  public event EventHandler<MessageEventArgs> MessageReady;

  protected abstract void Run(int streamID, Func<bool> shouldKeepCapturingFunc);

  bool isCaptureStreamDirty;

  public CaptureThreadRunner(CorePriority priority, bool rerunOnException, bool crashOnException)
    : base(priority, rerunOnException, crashOnException)
  {
  }

  public void RestartCaptureStreams()
  {
    isCaptureStreamDirty = true;
  }

  protected void OnMessageReady(Object message)
  {
    MessageReady.RaiseEvent(this, new MessageEventArgs(message));
  }

  protected override void Run()
  {
    Random random = new Random();

    bool displaySettingsDirty = false;

    EventHandler displaySettingsChangedHandler =
      (sender, e) =>
      {
        displaySettingsDirty = true;
      };

    Microsoft.Win32.SystemEvents.DisplaySettingsChanged += displaySettingsChangedHandler;

    try
    {
      while (!IsStopping)
      {
        isCaptureStreamDirty = false;
        displaySettingsDirty = false;

        // Random ID in 0 to 0x3FFF so the start and end markers of one stream can be matched and
        // told apart from the previous one.
        int streamID = random.Next(0, 0x4000);

        var startMessage = new TBoundaryMessage { StreamID = streamID };
        OnMessageReady(startMessage);

        // Returns once stopping is requested, a restart is requested or display settings change;
        // each case ends this stream with a stop marker.
        Run(streamID, () => !IsStopping && !isCaptureStreamDirty && !displaySettingsDirty);

        var stopMessage = new TBoundaryMessage { StreamID = streamID };
        OnMessageReady(stopMessage);
      }
    }
    finally
    {
      // Unsubscribe even when capture throws, since SystemEvents is static and would keep the
      // handler alive.
      Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= displaySettingsChangedHandler;
    }
  }
}
