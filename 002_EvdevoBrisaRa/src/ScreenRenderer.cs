/*
 * Consumes screen messages on a ThreadQueue. A start message chooses a codec and inflater by
 * QualityLevel and locks every target's pixels for its bounds. It then decodes into the first
 * target that returns bits and copies that result into the rest. While decoding, DecodeStream
 * pulls data messages off the same queue, so a frame's compressed data is used up within the start
 * message's processing. A data message handled on its own only feeds the existing inflater.
 * Inflaters are created in OnStarting and kept per quality level across frames.
 */
using System;
using System.IO;
namespace Evdevo.BrisaRa
{
	public class ScreenRenderer : ThreadQueue<ScreenMessage>
	{
		private Func<IBlittable[]> targetProvider;
		private ScreenCodec[] decoders;
		private IDeflateBase[] inflaters;
		private ScreenStartMessage screenStartMessage;
		private ScreenRenderer.DecodeStream decodeStream;
		private int maxRowWidth;

		public ScreenRenderer(int maxRowWidth, Func<IBlittable[]> targetProvider) : base(CorePriority.AboveNormal, false)
		{
			this.targetProvider = Extensions.AssertArgumentNonNull<Func<IBlittable[]>>(targetProvider);
			this.maxRowWidth = maxRowWidth;
			// Index equals QualityLevel, 0 for grayscale and 1 for true color, and must line up
			// with the inflaters array.
			this.decoders = new ScreenCodec[2];
			this.decoders[0] = new GrayscaleScreenCodec(maxRowWidth);
			this.decoders[1] = new TrueColorScreenCodec(maxRowWidth);
		}

		protected override void OnStarting()
		{
			base.OnStarting();
			this.inflaters = new IDeflateBase[2];
			this.inflaters[0] = Singleton<ClientToolkit>.Instance.CreateInflater();
			this.inflaters[1] = Singleton<ClientToolkit>.Instance.CreateInflater();
		}

		protected override void ProcessItem(ScreenMessage item)
		{
			IBlittable[] array = this.targetProvider();
			IBitmapData[] array2 = new IBitmapData[array.Length];
			try
			{
				ScreenDataMessage screenDataMessage = item as ScreenDataMessage;
				if (screenDataMessage != null)
				{
					if (this.decodeStream == null)
					{
						// A data message that arrives before any start message has no stream to
						// feed and is rejected.
						throw new IOException();
					}
					// Data arriving between frames goes through the current inflater with no
					// output buffer, keeping its state in step with the sender.
					this.decodeStream.ProcessDanglingData(screenDataMessage.Data);
				}
				else
				{
					this.screenStartMessage = (item as ScreenStartMessage);
					if (this.screenStartMessage == null)
					{
						throw new IOException();
					}
					if (this.screenStartMessage.QualityLevel < 0 || this.screenStartMessage.QualityLevel >= this.decoders.Length)
					{
						throw new IOException();
					}
					// Index of the first target that returned bits; -1 until one does.
					int i = -1;
					for (int j = 0; j < array2.Length; j++)
					{
						array2[j] = array[j].AcquireBits(this.screenStartMessage.Bounds);
						if (array2[j] == null)
						{
							continue;
						}
						if (i == -1)
						{
							// Codec row buffers were sized for maxRowWidth, so a wider region is
							// refused before decoding.
							if (array2[j].Width < 0 || array2[j].Width > this.maxRowWidth || array2[j].Height < 0)
							{
								throw new IOException();
							}
							ScreenRenderer.DecodeStream decodeStream = this.decodeStream = new ScreenRenderer.DecodeStream();
							decodeStream.Owner = this;
							decodeStream.Inflater = this.inflaters[this.screenStartMessage.QualityLevel];
							this.decoders[this.screenStartMessage.QualityLevel].Decode(array2[j], this.decodeStream);
							i = j;
						}
						else
						{
							// Later targets copy the decoded pixels; CopyBits throws if sizes or
							// channel counts differ from the first target.
							ClientUnsafeExtensions.CopyBits(array2[i], array2[j]);
						}
					}
				}
			}
			finally
			{
				// Releases every acquired region, even when decoding or copying throws.
				for (int k = 0; k < array2.Length; k++)
				{
					if (array2[k] != null)
					{
						array[k].ReleaseBits(array2[k]);
					}
				}
			}
		}

		private class DecodeStream : ReadOnlyStream
		{
			public ScreenRenderer Owner;
			public IDeflateBase Inflater;

			public override int Read(byte[] rowBuffer, int offset, int count)
			{
				int num = 0;
				int num2 = 0;
				// Fills the requested count across several inflater calls, each writing at offset
				// plus the bytes so far. For count 31: 20 bytes, then 0 (fetch more input), then
				// 11 gives 31.
				while ((num += (num2 = this.Inflater.Process(rowBuffer, offset + num, count - num, DeflaterFlushType.Sync))) < count)
				{
					if (num2 == 0)
					{
						ScreenMessage screenMessage;
						ScreenDataMessage screenDataMessage;
						// If the queue ends or hands over anything but a data message, the frame
						// cannot be completed.
						if (!this.Owner.DequeueItem(out screenMessage) || (screenDataMessage = (screenMessage as ScreenDataMessage)) == null)
						{
							throw new IOException();
						}
						this.Inflater.SetInput(screenDataMessage.Data.Array, screenDataMessage.Data.Offset, screenDataMessage.Data.Count);
					}
				}
				return num;
			}

			public void ProcessDanglingData(ArraySegment<byte> data)
			{
				this.Inflater.SetInput(data.Array, data.Offset, data.Count);
				this.Inflater.Process((byte[])null, DeflaterFlushType.Sync);
			}
		}
	}
}
