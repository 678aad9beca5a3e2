/*
 * Manages double-buffered vertex or index storage for OpenGL ES 2.0: each Manager owns two CPU
 * memory blocks and two GL buffers, and a BufferDef records which range of vertices a caller
 * wrote. Each frame, SwapBuffers makes the other block current and empties it. Callers then append
 * through CopyToBuffer, GetCopyToBufferPtr or the CopyFrom*PrevBuffer methods, each of which
 * advances one shared write cursor and VertexCount. UpdateBuffer uploads the filled prefix to the
 * current GL buffer. Ranges kept from the last frame are copied out of the previous block, and the
 * returned shift maps their old start indices to new ones.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using OpenTK;

namespace lorriRo.Vision3D {
	
	/// <summary>
	/// Represents a range of points which are part of the allocated GL buffer.
	/// </summary>
	public struct BufferDef {
		
		public ushort StartIndex;
		public ushort Count;
		public bool IsInUse;
		public byte BufferIndex;
		
		/// <summary>
		/// Gets the index immediately after the end( 1 past last index) of this buffer.
		/// </summary>
		public ushort NextStartIndex {
			// The sum wraps past 65535 because of the ushort cast.
			get { return (ushort)(StartIndex + Count); }
		}

		public override string ToString() {
			return IsInUse ? "Buff[" + StartIndex + " + " + Count + "]" : "Buff-NOTUSED[" + StartIndex + " + " + Count + "]";
		}

		/// <summary>
		/// Count and BufferIndex are left unchanged; only the start and the in-use flag are
		/// cleared.
		/// </summary>
		public void Reset() {
			StartIndex = 0;
			IsInUse = false;
		}
		//=================================================
#region BufferDef.Manager
		public class Manager {
			public readonly string Name;
			public readonly uint VertexByteSize;
			public readonly int MaxVertexCount;
			public readonly int BufferByteSize;

			public byte CurrentIndex;
			/// <summary>
			/// _currentPtr and _prevPtr are the starts of the block being filled and of the block
			/// filled before the last swap. _offsetPtr is the write cursor, kept at _currentPtr
			/// plus VertexCount times VertexByteSize.
			/// </summary>
			long _currentPtr;
			long _prevPtr;
			long _offsetPtr;
			public ushort VertexCount;
			public readonly bool IsIndexBuffer;

			public byte SwapBuffers() {
				// The block just filled becomes the source for the CopyFrom*PrevBuffer methods,
				// while the new current block is refilled from its start.
				_prevPtr = _dataPtrs[CurrentIndex];
				CurrentIndex = CurrentIndex == 0 ? (byte)1 : (byte)0;
				_currentPtr = _dataPtrs[CurrentIndex];
				_offsetPtr = _currentPtr;
				VertexCount = 0;
				BufferID = _bufferIDs[CurrentIndex];

				return CurrentIndex;
			}

			public Manager(string name, int maxCount, uint vertexSize) : this(name, maxCount, vertexSize, false) {
			}
			long[] _dataPtrs = new long[2];

			#region Public methods
			public int BufferID = -1;
			int[] _bufferIDs = new int[2];

			public Manager(string name, int maxCount, uint vertexSize, bool isIndexBuffer) {
				Name = name;
				MaxVertexCount = maxCount;
				VertexByteSize = vertexSize;
				IsIndexBuffer = isIndexBuffer;
				BufferByteSize = (int)(MaxVertexCount * VertexByteSize);

				for (int i = 0; i < 2; i++) {
					OGL.AllocateMemory("PathVerts", BufferByteSize, ref _dataPtrs[i]);
				}
				CurrentIndex = 0;
				_currentPtr = _dataPtrs[0];
				_prevPtr = _dataPtrs[1];
				_offsetPtr = _currentPtr;
				VertexCount = 0;
				// Of the two GL buffers, the second one generated goes to slot 0, so BufferID ends
				// up matching CurrentIndex 0. Both buffers are sized to BufferByteSize and filled
				// from the first block.
				_GenerateBuffer();
				_bufferIDs[1] = BufferID;
				_GenerateBuffer();
				_bufferIDs[0] = BufferID;
			}
			
			[Conditional("DEBUG")]
			void WarnError(int num) {
			}

			/// <summary>
			/// Copies the buffer data from the main memory CPU-accessible arrays to the VRAM-backing GPU storage.
			/// </summary>
			public void UpdateBuffer() {
				// Only the bytes written since the last swap are sent, always at offset zero. The
				// vertex branch does not bind BufferID itself, so the caller must have bound it as
				// the array buffer.
				int dataByteCount = (int)CurrentBufferByteSize();
				IntPtr dataPtr = new IntPtr(_currentPtr);
				if(IsIndexBuffer) {
					OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer, BufferID);
					OpenTK.Graphics.ES20.GL.BufferSubData(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer, IntPtr.Zero, new IntPtr(dataByteCount), dataPtr);
				} else {
					// Send the data to the currently-bound VBO
					OpenTK.Graphics.ES20.GL.BufferSubData(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, IntPtr.Zero, new IntPtr(dataByteCount), dataPtr);
				}
			}

			/// <summary>
			/// For example, 100 vertices of 12 bytes give 1200 bytes.
			/// </summary>
			public uint CurrentBufferByteSize() {
				return VertexCount * VertexByteSize;
			}

			void _GenerateBuffer() {
			

				// Generate the GPU-side buffer to hold this data
				OGL.GenBuffers("BufMgr-" + Name, 1, out BufferID);
				// When the id is negative, no data store is allocated for it.
				if(BufferID < 0) {
					Log.ErrorLimited("BufferDef.Manager.GenerateBuffer() - failed to GenBuffer");
					return;
				}
				if(IsIndexBuffer) {
					OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer, BufferID);
				} else {
					OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, BufferID);
				}
				IntPtr dataPtr = new IntPtr(_currentPtr);
				// Send the data to the currently-bound VBO
				if(IsIndexBuffer)
					OpenTK.Graphics.ES20.GL.BufferData(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer, new IntPtr(BufferByteSize), dataPtr, OpenTK.Graphics.ES20.BufferUsage.DynamicDraw);
				else
					OpenTK.Graphics.ES20.GL.BufferData(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, new IntPtr(BufferByteSize), dataPtr, OpenTK.Graphics.ES20.BufferUsage.DynamicDraw);

			}
			public void Dispose() {
				OGL.DeleteBuffer(ref _bufferIDs[0]);
				OGL.DeleteBuffer(ref _bufferIDs[1]);
				BufferID = -1;


				// After construction or any swap, _currentPtr and _prevPtr point at the two
				// distinct blocks, so each allocation is released once.
				IntPtr dataPtr = new IntPtr(_currentPtr);
				OGL.ReleaseMemory(BufferByteSize, ref dataPtr);
				_currentPtr = 0;
				dataPtr = new IntPtr(_prevPtr);
				OGL.ReleaseMemory(BufferByteSize, ref dataPtr);
				_prevPtr = 0;

				_dataPtrs[0] = 0;
				_dataPtrs[1] = 0;
			}

			/// <summary>
			/// Copies vertex data into the internal buffer and records the range in <paramref name="def"/>.
			/// </summary>
			public void CopyToBuffer(IntPtr srcPtr, ref uint pointCount, ref BufferDef def) {
				// The range starts at the current VertexCount. Count keeps the requested size even
				// when the copy is trimmed or skipped for lack of room, and pointCount itself is
				// not changed.
				def.Count = (ushort)pointCount;
				def.StartIndex = VertexCount;
				def.IsInUse = true;
				CopyToBuffer(srcPtr, def.Count);
			}

			public IntPtr GetCopyToBufferPtr(uint pointCount, ref BufferDef def) {
				def.Count = (ushort)pointCount;
				def.StartIndex = VertexCount;
				def.IsInUse = true;

				ushort pc = def.Count;
				int newVertCount = VertexCount + pc;
				// Requests past MaxVertexCount are trimmed. With MaxVertexCount 1000, VertexCount
				// 990 and 20 requested, the overage is 10, so 10 vertices are reserved. With
				// VertexCount 1000 the overage equals the request, and IntPtr.Zero is returned
				// with nothing reserved.
				if (newVertCount > MaxVertexCount)
				{
					int overage = newVertCount - MaxVertexCount;
					if (overage >= pc)
					{
						Log.WarnLimited("BufferDef.Manager.CopyToBuffer() - no more room: {0}", pc.ToString());
						return IntPtr.Zero;
					}
					pc -= (ushort)overage;
					newVertCount = VertexCount + pc;
				}
				uint byteCount = pc * VertexByteSize;
				var ptr = new IntPtr(_offsetPtr);
				_offsetPtr += (int)byteCount;
				VertexCount += pc;

				// The caller writes pc vertices at this pointer; the cursor already points past
				// them.
				return ptr;
			}
			public int CopyFromPrevBuffer(ushort startIndex, ushort vertCount)
			{
				// The shift is taken before copying. With VertexCount 50 and startIndex 30 it
				// returns 20, so old index i now sits at i + 20.
				int oldStart = (VertexCount - startIndex);
				uint offset = (uint)(startIndex * this.VertexByteSize);
				IntPtr srcPtr = new IntPtr(_prevPtr + offset);

				CopyToBuffer(srcPtr, vertCount);
				return oldStart;
			}

			public unsafe int CopyIndicesFromPrevBuffer(int indexOffset, ushort startIndex, ushort count)
			{
				int oldStart = (VertexCount - startIndex);
				uint offset = (uint)(startIndex * this.VertexByteSize);
				// Elements are read and written as 2-byte ushorts, while offsets and the cursor
				// use VertexByteSize, so this expects VertexByteSize 2. Nothing here checks count
				// against MaxVertexCount.
				ushort* src = (ushort*)new IntPtr(_prevPtr + offset);
				// Will write count elements at the current index:
				ushort* dest = (ushort*)new IntPtr(_offsetPtr);

				for (int i = 0; i < count;i++ ) {
					ushort val = *src; // must copy as not to hammer prevBuffer
					// Each index is rebased: index 5 with indexOffset 20 becomes 25, and the sum
					// wraps at 65536.
					val += (ushort)(indexOffset);

					*dest = val;

					src++;
					dest++;
				}

				uint byteCount = (uint)count * VertexByteSize;
				_offsetPtr += (int)byteCount;
				VertexCount += count;

				return oldStart;
			}

			/// <summary>
			/// Uses the same trimming rule as GetCopyToBufferPtr. When nothing fits, a warning is
			/// logged and neither the cursor nor VertexCount moves.
			/// </summary>
			public void CopyToBuffer(IntPtr srcPtr, ushort vertCount)
			{

				int newVertCount = VertexCount + vertCount;

				if (newVertCount > MaxVertexCount)
				{
					int overage = newVertCount - MaxVertexCount;
					if (overage >= vertCount)
					{
						Log.WarnLimited("BufferDef.Manager.CopyToBuffer() - no more room: {0}", vertCount.ToString());
						return;
					}
					vertCount -= (ushort)overage;
					newVertCount = VertexCount + vertCount;
				}
				uint byteCount = (uint)(vertCount * VertexByteSize);
				IntPtr dstPtr = new IntPtr(_offsetPtr);
				Platform.Instance.MemoryCopy(dstPtr, srcPtr, byteCount);
				_offsetPtr += (int)byteCount;

				VertexCount += vertCount;
			}

			public BufferDef AllocateNext() {
				// Returns a default range with IsInUse false; nothing is reserved in the blocks.
				return new BufferDef();
			}
			#endregion
		}
#endregion BufferDef.Manager
		//=================================================
	}
}
