using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Gives a message class its one-byte code on the wire, and the priority it is sent with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class MessageAttribute : Attribute
    {
        public MessageAttribute(byte code, CorePriority priority = CorePriority.Normal)
        {
            this.Code = code;
            this.Priority = priority;
        }

        public byte Code { get; private set; }
        public CorePriority Priority { get; private set; }
    }

    /// <summary>
    /// Marks a capture stream message that starts or ends a stream's state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CaptureStreamStateBoundaryMessageAttribute : Attribute { }

    /// <summary>
    /// The serializer skips a property so marked.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MessageSerializerIgnoreAttribute : Attribute { }

    /// <summary>
    /// Base of the attributes that narrow how a property is serialized.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class ConstraintAttribute : Attribute { }

    /// <summary>
    /// The most elements an array, segment or string may hold; a longer value is refused both when
    /// written and when read.
    /// </summary>
    public sealed class MaxSizeAttribute : ConstraintAttribute
    {
        public MaxSizeAttribute(int maxSize)
        {
            this.MaxSize = maxSize;
        }

        public int MaxSize { get; private set; }
    }
}
