/*
 * Keeps one GL control and the size it was last configured for. GetOrCreate builds a handler and
 * initializes its control. Prepare makes the control current and reconfigures it when the size
 * differs or nothing is loaded yet. Dispose deletes any buffer ids above zero, then disposes the
 * control.
 */
using System.Drawing;
using OpenTK.Graphics.ES20;
using OpenTK.Graphics;
using EnableCap = lorriRo.Vision3D.OGL.EnableCap;

namespace lorriRo.Vision3D
{
    internal class FrameBufferHandler
    {
        private OGL.Control _glControl;
        private bool _loaded;
        private Size _size;
        private int _framebufferId;
        private int _colorbufferId;
        private int _depthbufferId;
        private Context3D _context;

        public const bool OmitFrameBuffer = true;
        private static FrameBufferHandler s_Instance;

		public Rectangle ViewportBounds => _context.ViewportBounds;
				
		/// <summary>
		/// Each call constructs a new handler and replaces the stored instance; an existing one is
		/// never returned.
		/// </summary>
		public static FrameBufferHandler GetOrCreate(Context3D context, Size size)
		{
    		s_Instance = new FrameBufferHandler(context, size);
    		s_Instance.Initialize(size);
			return s_Instance;
		}
		
        private FrameBufferHandler(Context3D context, Size size)
        {
			_context    = context;
			_loaded     = false;
    		_size       = size;
    		_framebufferId = -1;
    		
			_glControl = new OGL.Control();
        }

        public void Initialize(Size framebuffersize)
        {
			_size = framebuffersize;
			Log.Info("<OGL>FrameBufferHandler.Create GL.Control: {0} x {1}", framebuffersize.Width, framebuffersize.Height);
			_glControl.Initialize(framebuffersize);
        }

        public void Configure(Size size)
        {
            // _glControl is null after Dispose, so calling Configure afterwards does nothing.
            if (_glControl != null)
            {
                _glControl.Configure(size);
            }
        }

        public void MakeCurrent()
        {
            _glControl.MakeCurrent(true);
        }

        internal void Prepare(Size framebuffersize)
        {
			_glControl.MakeCurrent(false);
			
            // _loaded is false after construction and after _DisposeBuffers, so the first Prepare
            // always configures; later calls with an unchanged size skip it.
            if (framebuffersize != _size || !_loaded)
            {
                _size = framebuffersize;
                Log.Info("<OGL>FBH.Size Changed: {0} x {1}", _size.Width, _size.Height);
				CreateFramebuffer();
            }

        }

        public void Dispose()
        {
            _DisposeBuffers();

            if (_glControl != null)
            {
                _glControl.Dispose();
                _glControl = null;
            }
        }
        
        private void _DisposeBuffers()
        {
            // Ids of zero or below, such as the -1 set in the constructor, mean nothing to delete.
            if (_framebufferId > 0)
            {
                GL.DeleteFramebuffers(1, ref _framebufferId);
                _framebufferId = -1;
            }

            if (_depthbufferId > 0)
            {
                GL.DeleteRenderbuffers(1, ref _depthbufferId);
                _depthbufferId = -1;
            }

            if (_colorbufferId > 0)
            {
                GL.DeleteRenderbuffers(1, ref _colorbufferId);
                _colorbufferId = -1;
            }
			
            _loaded = false;
        }
        
        private void CreateFramebuffer()
        {
			// Reconfigures the control at the stored size; no framebuffer or renderbuffer objects
			// are created here. Setting _loaded makes Prepare skip this until the size changes.
			_glControl.Configure(_size);
			_glControl.MakeCurrent(false);
			_loaded = true;
        }

        public void SwapBuffers()
        {
        }
    }
}
