namespace Evdevo.BrisaRa;


public class MessageThreadQueue<T> : ThreadQueue<T>
  where T : class
{
  IMessageProcessor<T> messageProcessor;

  public MessageThreadQueue(CorePriority priority, bool rerunOnException, bool crashOnException, bool clearQueueOnStartingAndStopped, IMessageProcessor<T> messageProcessor)
    : base(priority, rerunOnException, crashOnException, clearQueueOnStartingAndStopped)
  {
    this.messageProcessor = messageProcessor.AssertArgumentNonNull();
  }

  /// <summary>
  /// Processes items in queue order until DequeueItem returns null, which ends the run; an
  /// exception from the processor leaves the loop.
  /// </summary>
  protected override void Run()
  {
    while (true)
    {
      var item = DequeueItem();

      if (item == null)
        break;

      messageProcessor.ProcessMessage(item);
    }
  }
}
