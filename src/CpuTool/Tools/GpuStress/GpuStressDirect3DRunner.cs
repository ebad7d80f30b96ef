/*
 * Renders a rotating, lit 3D graphics-card scene with Direct3D 11 into a window handle on a
 * background thread and times it as a GPU stress benchmark. Start builds the device, swap chain,
 * textures, shaders and every mesh once, then RenderLoop calls RenderFrame until the running flag
 * drops. Each frame draws the background, smoke and card parts through DrawMesh, adds
 * level-dependent offscreen shader passes, and presents without waiting for vsync. Frame counts
 * and FPS live in fields shared by the render thread and the caller; they surface through
 * FpsUpdated every frame and through TestFinished when Stop runs, either from the caller or from
 * the render thread once the duration expires. Dispose stops the thread before it releases the GPU
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfBitmapImage = System.Windows.Media.Imaging.BitmapImage;
using WpfFormatConvertedBitmap = System.Windows.Media.Imaging.FormatConvertedBitmap;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;
namespace CpuTool.Tools.GpuStress
{
    /// <summary>
    /// The mesh helpers below append into lists owned by their Create…Mesh caller. Each one reads
    /// vertices.Count first and offsets its own indices by it, so several shapes can share one
    /// vertex and index buffer pair. Every part therefore ends up as one buffer pair plus one index
    /// count.
    /// </summary>
    public class GpuStressDirect3DRunner : IDisposable
    {
        /// <summary>
        /// This layout must stay in step with the input layout built in LoadShaders: Position at
        /// byte 0, Normal at 12 and UV at 24, 32 bytes in all. DrawMesh passes that size as the
        /// stride through Marshal.SizeOf. Reordering or adding a field would shift these offsets,
        /// and the vertex shader would then read the wrong bytes.
        /// </summary>
        private struct Vertex3D
        {
            public Vector3 Position;
            public Vector3 Normal;
            public Vector2 UV;

            public Vertex3D(Vector3 position, Vector3 normal, Vector2 uv)
            {
                Position = position;
                Normal = normal;
                UV = uv;
            }
        }

        /// <summary>
        /// Matches the smoke input layout: Position at 0, UV at 12 and Data at 20 as TEXCOORD1, 36
        /// bytes per vertex. Data carries the per-puff values (speed, phase, alpha, size) and is
        /// copied to all four corners, so the smoke shaders can animate each billboard without any
        /// per-puff constant.
        /// </summary>
        private struct SmokeVertex
        {
            public Vector3 Position;
            public Vector2 UV;
            public Vector4 Data;

            public SmokeVertex(
                Vector3 position,
                Vector2 uv,
                Vector4 data)
            {
                Position = position;
                UV = uv;
                Data = data;
            }
        }

        /// <summary>
        /// The smoke pipeline objects are kept apart from the main scene ones because the smoke
        /// vertex format and constant buffer differ. DrawSmoke binds them and then restores the
        /// main ones.
        /// </summary>
        private ID3D11VertexShader smokeVertexShader;
        private ID3D11PixelShader smokePixelShader;
        private ID3D11InputLayout smokeInputLayout;

        private ID3D11Buffer smokeConstantBuffer;
        private ID3D11Buffer smokeVertexBuffer;
        private ID3D11Buffer smokeIndexBuffer;

        /// <summary>
        /// Number of indices in the smoke index buffer: 100 puffs times 6 indices gives 600, set by
        /// CreateSmokeMesh.
        /// </summary>
        private int smokeIndexCount;

        /// <summary>
        /// An alpha-blend state, and a depth state that tests but does not write. Both are bound
        /// only inside DrawSmoke.
        /// </summary>
        private ID3D11BlendState smokeBlendState;
        private ID3D11DepthStencilState smokeDepthState;

        /// <summary>
        /// Native window handle the swap chain presents into. Width and height size the swap chain,
        /// the depth buffer, the offscreen stress target and the projection aspect ratio. They
        /// never change for the runner's lifetime, because nothing resizes these resources.
        /// </summary>
        private readonly nint hwnd;
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// Chooses both the length of the shader stress loop, through GetIntensityValue, and the
        /// number of offscreen passes per frame, through GetStressPasses.
        /// </summary>
        private readonly GpuStressLevel level;
        /// <summary>
        /// Run length in seconds, checked every frame in RenderFrame. Zero or a negative value
        /// means the loop never stops on its own; only Stop or Dispose ends it.
        /// </summary>
        private readonly int durationSeconds;

        /// <summary>
        /// Created by D3D11CreateDevice. The immediate context is used by the render thread once
        /// InitializeDirect3D has finished on the thread that called Start.
        /// </summary>
        private ID3D11Device device;
        private ID3D11DeviceContext context;
        private IDXGISwapChain1 swapChain;
        private ID3D11RenderTargetView renderTargetView;
        private ID3D11Texture2D depthBuffer;
        private ID3D11DepthStencilView depthStencilView;
        /// <summary>
        /// Depth states: the enabled one is for the visible scene, and the disabled one is for
        /// drawing into the offscreen stress target, which is bound without a depth view.
        /// </summary>
        private ID3D11DepthStencilState depthEnabledState;
        private ID3D11DepthStencilState depthDisabledState;

        private ID3D11VertexShader vertexShader;
        private ID3D11PixelShader pixelShader;
        private ID3D11InputLayout inputLayout;
        /// <summary>
        /// A single constant buffer shared by every DrawMesh call. Its contents are rewritten
        /// before each draw, so draws must be issued one after another in sequence.
        /// </summary>
        private ID3D11Buffer sceneConstantBuffer;

        /// <summary>
        /// Each card part keeps a vertex buffer, an index buffer and the index count that DrawMesh
        /// passes to DrawIndexed. All three are set together by that part's Create…Mesh method.
        /// </summary>
        private ID3D11Buffer bodyVertexBuffer;
        private ID3D11Buffer bodyIndexBuffer;
        private int bodyIndexCount;

        private ID3D11Buffer screwVertexBuffer;
        private ID3D11Buffer screwIndexBuffer;
        private int screwIndexCount;

        private ID3D11Buffer fanRingVertexBuffer;
        private ID3D11Buffer fanRingIndexBuffer;
        private int fanRingIndexCount;

        private ID3D11Buffer fanBezelVertexBuffer;
        private ID3D11Buffer fanBezelIndexBuffer;
        private int fanBezelIndexCount;

        private ID3D11Buffer fanHubVertexBuffer;
        private ID3D11Buffer fanHubIndexBuffer;
        private int fanHubIndexCount;

        private ID3D11Buffer fanCapVertexBuffer;
        private ID3D11Buffer fanCapIndexBuffer;
        private int fanCapIndexCount;

        private ID3D11Buffer fanCapBaseVertexBuffer;
        private ID3D11Buffer fanCapBaseIndexBuffer;
        private int fanCapBaseIndexCount;

        /// <summary>
        /// Holds the blades of one fan, built around the origin. RenderFrame draws this same buffer
        /// three times with different world matrices.
        /// </summary>
        private ID3D11Buffer fanBladeVertexBuffer;
        private ID3D11Buffer fanBladeIndexBuffer;
        private int fanBladeIndexCount;

        private ID3D11Buffer bracketVertexBuffer;
        private ID3D11Buffer bracketIndexBuffer;
        private int bracketIndexCount;

        private ID3D11Buffer bracketDetailVertexBuffer;
        private ID3D11Buffer bracketDetailIndexBuffer;
        private int bracketDetailIndexCount;

        private ID3D11Buffer bracketHoneycombVertexBuffer;
        private ID3D11Buffer bracketHoneycombIndexBuffer;
        private int bracketHoneycombIndexCount;

        private ID3D11Buffer backplateVertexBuffer;
        private ID3D11Buffer backplateIndexBuffer;
        private int backplateIndexCount;

        private ID3D11Buffer pcbVertexBuffer;
        private ID3D11Buffer pcbIndexBuffer;
        private int pcbIndexCount;

        private ID3D11Buffer radiatorVertexBuffer;
        private ID3D11Buffer radiatorIndexBuffer;
        private int radiatorIndexCount;

        private ID3D11Buffer radiatorFinVertexBuffer;
        private ID3D11Buffer radiatorFinIndexBuffer;
        private int radiatorFinIndexCount;

        private ID3D11Buffer pcieConnectorVertexBuffer;
        private ID3D11Buffer pcieConnectorIndexBuffer;
        private int pcieConnectorIndexCount;

        /// <summary>
        /// A large quad behind the scene. It is drawn once per frame as the textured background and
        /// again for each stress pass into the offscreen target.
        /// </summary>
        private ID3D11Buffer backgroundFxVertexBuffer;
        private ID3D11Buffer backgroundFxIndexBuffer;
        private int backgroundFxIndexCount;

        /// <summary>
        /// Window-sized render target that receives the offscreen stress passes. It is created with
        /// only the RenderTarget bind flag, so it cannot be bound as a shader input.
        /// </summary>
        private ID3D11Texture2D stressTexture;
        private ID3D11RenderTargetView stressRenderTargetView;

        /// <summary>
        /// Every textured branch of the main pixel shader except the background samples t0, which
        /// it declares as BackplateTexture. The view that RenderFrame last bound to slot 0
        /// therefore decides which image MeshType 21, 31, 41 or 51 shows.
        /// </summary>
        private ID3D11ShaderResourceView backplateTextureView;
        private ID3D11ShaderResourceView pcbTextureView;
        private ID3D11SamplerState textureSampler;
        private ID3D11ShaderResourceView fanLogoTextureView;
        private ID3D11ShaderResourceView backgroundTextureView;
        /// <summary>
        /// Background thread that runs RenderLoop. Stop and Dispose join it unless they are running
        /// on it themselves.
        /// </summary>
        private Thread renderThread;
        /// <summary>
        /// Counts every RenderFrame call, including the final one that detects the time limit. Stop
        /// divides it by the elapsed time to get the average FPS.
        /// </summary>
        private long totalFrames;
        /// <summary>
        /// Highest instantaneous FPS over the whole run, first second included. Stop reports
        /// benchmarkMaxFps rather than this value.
        /// </summary>
        private double maxFps;
        /// <summary>
        /// Loop flag. RenderLoop reads it on the render thread, and Stop or Dispose clears it from
        /// any thread. Clearing it lets the current frame finish before the loop exits.
        /// </summary>
        private bool running;
        /// <summary>
        /// Stopwatch time, in seconds, at the previous frame; used to derive instantaneous FPS.
        /// Start resets it to 0, so the first frame measures from the moment the stopwatch starts.
        /// </summary>
        private double lastFrameTime;
        
        /// <summary>
        /// Frame count and peak FPS are gathered only once the stopwatch reaches benchmarkStartTime
        /// seconds. Start sets that to 1.0, so the first second of frames is left out of the
        /// reported maximum.
        /// </summary>
        private long benchmarkFrames;
        private double benchmarkStartTime;
        private double benchmarkMaxFps;
        /// <summary>
        /// Restarted by Start and stopped by Stop. Its elapsed seconds drive frame timing, the
        /// duration check and all shader animation time.
        /// </summary>
        private readonly Stopwatch stopwatch = new Stopwatch();
        public long TotalFrames => totalFrames;
        public bool IsRunning => running;
        
        /// <summary>
        /// Raised once per frame on the render thread, carrying the instantaneous FPS and the
        /// elapsed time. Handlers run on that thread, so WPF UI code must hand the values to its
        /// own dispatcher.
        /// </summary>
        public event Action<double, TimeSpan>? FpsUpdated;
        /// <summary>
        /// Raised by Stop, or by Start when initialisation throws. When the time limit ends the
        /// run, RenderFrame calls Stop, so the event then fires on the render thread.
        /// </summary>
        public event Action<GpuStressResult>? TestFinished;
        /// <summary>
        /// Only stores its arguments; no GPU object exists until Start runs. The swap chain, depth
        /// buffer and stress target will be created at exactly renderWidth by renderHeight.
        /// </summary>
        public GpuStressDirect3DRunner(
            nint windowHandle,
            int renderWidth,
            int renderHeight,
            GpuStressLevel stressLevel,
            int selectedDurationSeconds)
        {
            hwnd = windowHandle;
            width = renderWidth;
            height = renderHeight;
            level = stressLevel;
            durationSeconds = selectedDurationSeconds;
        }
        
        /// <summary>
        /// Returns at once if a run is already active. Initialisation runs on the calling thread.
        /// If it throws, Start reports a zero-length result flagged as cancelled, shows the message
        /// and returns without starting the thread, so callers learn of the failure through
        /// TestFinished rather than through an exception.
        /// </summary>
        public void Start()
        {
            if (running)
                return;

            try
            {
                InitializeDirect3D();
            }
            catch (Exception ex)
            {
                running = false;
                TestFinished?.Invoke(new GpuStressResult //Notify test has ended
                {
                    CancelledByUser = true,
                    Duration = TimeSpan.Zero,
                    TotalFrames = 0,
                    AverageFps = 0,
                    MaxFps = 0
                });

                // Shown on the thread that called Start; MessageBox.Show blocks that thread until
                // the user closes the box.
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "GPU Stress Test Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);

                return;
            }

            // Counters are reset only after initialisation succeeds and before the thread starts,
            // so the render thread never reads values left over from a previous run.
            totalFrames = 0;
            maxFps = 0;
            stopwatch.Restart();
            lastFrameTime = 0;
            benchmarkFrames = 0;
            // Frames before one second of elapsed time do not count toward benchmarkFrames or
            // benchmarkMaxFps; the check is in RenderFrame.
            benchmarkStartTime = 1.0;
            benchmarkMaxFps = 0;

            // Set before the thread starts, because RenderLoop exits immediately if it reads
            // false.
            running = true;
            // A background thread does not keep the process alive, so closing the application ends
            // rendering even if Stop is never called.
            renderThread = new Thread(RenderLoop)
            {
                IsBackground = true
            };

            renderThread.Start();
        }
        
        /// <summary>
        /// Returns at once when not running, so a second call, or a call after the time limit has
        /// already ended the run, raises no second TestFinished. Otherwise it clears the flag,
        /// waits for the current frame to finish unless called from the render thread itself, and
        /// reports the elapsed time, frame count, average FPS and peak FPS measured after the first
        /// second.
        /// </summary>
        public void Stop(bool cancelledByUser)
        {
            if (!running)
                return;

            running = false;

            // The ReferenceEquals check stops a thread from joining itself, which would block
            // forever. RenderFrame calls Stop(false) on the render thread when the time limit
            // passes.
            if (renderThread is not null &&
                renderThread.IsAlive &&
                !ReferenceEquals(Thread.CurrentThread, renderThread))
            {
                renderThread.Join();
            }

            stopwatch.Stop();

            // The average is total frames divided by total elapsed seconds; for example, 12,000
            // frames in 60 s gives 200 FPS. A zero elapsed time yields 0 instead of dividing by
            // zero.
            double average =
                stopwatch.Elapsed.TotalSeconds > 0
                    ? totalFrames / stopwatch.Elapsed.TotalSeconds : 0;

            TestFinished?.Invoke(
                new GpuStressResult
                {
                    CancelledByUser = cancelledByUser,
                    Duration = stopwatch.Elapsed,
                    TotalFrames = totalFrames,
                    AverageFps = average,
                    MaxFps = benchmarkMaxFps
                }
            );
        }
        
        /// <summary>
        /// Runs frames back to back with no sleep. Pacing comes only from how long the GPU work and
        /// Present take, and the loop ends at the first check after running is cleared.
        /// </summary>
        private void RenderLoop()
        {
            while (running)
                RenderFrame();
        }
        
        /// <summary>
        /// Order matters here. The swap chain must exist before CreateRenderTarget reads its back
        /// buffer, and the device must exist before any resource is created. The mesh and texture
        /// calls depend only on the device. Any failure throws out to Start, which reports it.
        /// </summary>
        private void InitializeDirect3D()
        {
            // Asks for feature level 11.1 first and falls back to 11.0. The shaders are compiled
            // for shader model 5.0, which both levels support.
            FeatureLevel[] featureLevels =
            {
                FeatureLevel.Level_11_1,
                FeatureLevel.Level_11_0
            };

            // Creates a hardware device on the default adapter (the null argument) with the BGRA
            // support flag. The device and immediate context come back through the out fields.
            D3D11.D3D11CreateDevice(
                null,
                DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                featureLevels,
                out device,
                out context
            );

            // The DXGI factory is taken from the device's own adapter, so the swap chain is
            // created by the factory that owns this device. The three intermediate interfaces are
            // released by using when the method ends.
            using var dxgiDevice =
                device.QueryInterface<IDXGIDevice>();

            using var adapter =
                dxgiDevice.GetAdapter();

            using var factory =
                adapter.GetParent<IDXGIFactory2>();

            // A flip-model discard swap chain with two buffers at the runner's fixed size. Flip
            // models need at least two buffers and no multisampling, hence the 1, 0 sample
            // description. Alpha is ignored, so the alpha of the clear colour has no effect on the
            // window.
            var description =
                new SwapChainDescription1
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    Format = Format.R8G8B8A8_UNorm,
                    BufferCount = 2,
                    BufferUsage = Usage.RenderTargetOutput,

                    SampleDescription =
                        new SampleDescription(1, 0),

                    SwapEffect =
                        SwapEffect.FlipDiscard,

                    Scaling = Scaling.Stretch,
                    AlphaMode = AlphaMode.Ignore
                };

            // Binds the swap chain to the window handle; the Present call at the end of
            // RenderFrame shows each frame there.
            swapChain =
                factory.CreateSwapChainForHwnd(
                    device,
                    hwnd,
                    description
                );

            CreateRenderTarget();
            CreateDepthBuffer();
            CreateStressTarget();
            CreateRenderStates();

            LoadShaders();
            CreateSceneBuffer();
            // Each texture loader throws when its image file cannot be found in either searched
            // folder, which aborts Start before any frame is drawn.
            LoadBackplateTexture();
            LoadPcbTexture();
            LoadBackgroundTexture();
            LoadSmokeShaders();
            CreateSmokeBuffer();
            CreateSmokeStates();
            CreateSmokeMesh();
            CreateTextureSampler();
            LoadFanLogoTexture();
            CreateBackgroundFxMesh();

            // Each call uploads one part's buffers. The order of these calls has no effect on
            // drawing, because RenderFrame sets the draw order itself.
            CreateBodyMesh();
            CreateFanRingMesh();
            CreateFanBezelMesh();
            CreateFanHubMesh();
            CreateFanCapMesh();
            CreateFanCapBaseMesh();
            CreateFanBladeMesh();
            CreateBracketMesh();
            CreateBracketDetailMesh();
            CreateBracketHoneycombMesh();
            CreateBackplateMesh();
            CreatePcbMesh();
            CreateRadiatorMesh();
            CreateRadiatorFinMesh();
            CreatePcieConnectorMesh();
            CreateScrewMesh();

            // Set once, because the size never changes. It covers the whole window and also fits
            // the offscreen stress target, which has the same size.
            context.RSSetViewport(
                new Viewport(
                    0,
                    0,
                    width,
                    height
                )
            );
        }
        
        /// <summary>
        /// Builds a flat disc of radius 0.135 with 64 segments at each of the three fan centres, at
        /// z -0.305, just in front of the cap base at -0.285. RenderFrame draws it with MeshType 51
        /// after binding the fan logo texture to slot 0.
        /// </summary>
        private void CreateFanCapMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            // The three fan centres at x -1.45, 0 and 1.45 recur in the ring, bezel, hub, cap
            // base, front-panel cut-outs and blade transforms; only the z value differs between
            // parts. Moving a fan means changing every one of these arrays.
            Vector3[] fanCenters =
            {
                new Vector3(-1.45f, 0f, -0.305f),
                new Vector3(0.00f, 0f,-0.305f),
                new Vector3(1.45f, 0f, -0.305f)
            };

            foreach (Vector3 center in fanCenters)
            {
                AddFanCap(vertices,indices,center,0.135f,64);
            }

            fanCapIndexCount = indices.Count;
            fanCapVertexBuffer = device.CreateBuffer(vertices.ToArray(), BindFlags.VertexBuffer);
            fanCapIndexBuffer = device.CreateBuffer(indices.ToArray(), BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Builds the cylinder wall described by AddFanCapBase, radius 0.155 with 64 segments,
        /// around each fan centre at z -0.285.
        /// </summary>
        private void CreateFanCapBaseMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            Vector3[] fanCenters =
            {
                new Vector3(-1.45f, 0f, -0.285f),
                new Vector3(0.00f, 0f, -0.285f),
                new Vector3(1.45f, 0f, -0.285f)
            };

            foreach (Vector3 center in fanCenters)
            {
                AddFanCapBase( vertices, indices, center, 0.155f, 0f,64);
            }

            fanCapBaseIndexCount = indices.Count;
            fanCapBaseVertexBuffer = device.CreateBuffer(vertices.ToArray(), BindFlags.VertexBuffer);
            fanCapBaseIndexBuffer = device.CreateBuffer(indices.ToArray(), BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Makes an open tube. It places segments+1 front/rear vertex pairs around the circle, the
        /// last pair repeating angle 0 so the seam gets its own UV.x of 1, and adds two triangles
        /// per segment. Normals point radially outward with no Z component. With 64 segments this
        /// gives 130 vertices and 384 indices.
        /// </summary>
        private void AddFanCapBase(List<Vertex3D> vertices, List<uint> indices, Vector3 center, float radius, float depth, int segments)
        {
            // Front is the smaller z because the camera sits at negative z and looks toward +z.
            // The depth is split evenly around center.Z.
            float frontZ = center.Z - depth / 2f;
            float rearZ = center.Z + depth / 2f;
            uint baseIndex = (uint)vertices.Count;

            for (int i = 0; i <= segments; i++)
            {
                float angle = (float)(i / (double)segments * Math.PI * 2.0);
                float x = (float)Math.Cos(angle);
                float y = (float)Math.Sin(angle);

                Vector3 frontPosition = new Vector3(
                    center.X + x * radius,
                    center.Y + y * radius,
                    frontZ);

                Vector3 rearPosition = new Vector3(
                    center.X + x * radius,
                    center.Y + y * radius,
                    rearZ);

                Vector3 normal =
                    Vector3.Normalize(new Vector3(x, y, 0f));

                vertices.Add(new Vertex3D(frontPosition, normal, new Vector2((float)i / segments, 0f)));
                vertices.Add(new Vertex3D(rearPosition, normal, new Vector2((float)i / segments, 1f)));
            }

            for (int i = 0; i < segments; i++)
            {
                // Vertex pairs are interleaved front then rear, so a is front i, b is rear i, c is
                // front i+1 and d is rear i+1.
                uint a = baseIndex + (uint)(i * 2);
                uint b = a + 1;
                uint c = baseIndex + (uint)((i + 1) * 2);
                uint d = c + 1;

                indices.Add(a);
                indices.Add(b);
                indices.Add(c);

                indices.Add(c);
                indices.Add(b);
                indices.Add(d);
            }
        }

        /// <summary>
        /// Builds a triangle fan: one centre vertex and segments+1 rim vertices, all facing -Z
        /// toward the camera, with triangles (centre, k, k+1) walking around the rim. The UVs
        /// mirror both axes (0.5 - x/2, 0.5 - y/2); at angle 0 the +X rim point gets u 0, so the
        /// image appears turned 180 degrees compared with a 0.5 + x/2 mapping.
        /// </summary>
        private void AddFanCap(
            List<Vertex3D> vertices,
            List<uint> indices,
            Vector3 center,
            float radius,
            int segments)
        {
            uint centerIndex = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                center,
                new Vector3(0, 0, -1),
                new Vector2(0.5f, 0.5f)));

            // i runs up to segments inclusive, so the closing rim vertex repeats angle 0. Indices
            // can then reach centerIndex + segments + 1 without wrap-around arithmetic.
            for (int i = 0; i <= segments; i++)
            {
                float a = (float)(i / (double)segments * Math.PI * 2.0);

                float x = (float)Math.Cos(a);
                float y = (float)Math.Sin(a);

                Vector3 position = center + new Vector3(x * radius, y * radius, 0);

                Vector2 uv = new Vector2(
                    0.5f - x * 0.5f,
                    0.5f - y * 0.5f
                );

                vertices.Add(new Vertex3D(
                    position,
                    new Vector3(0, 0, -1),
                    uv));
            }

            for (int i = 0; i < segments; i++)
            {
                indices.Add(centerIndex);
                indices.Add(centerIndex + (uint)i + 1);
                indices.Add(centerIndex + (uint)i + 2);
            }
        }
        
        /// <summary>
        /// Loads the fan logo image from the Textures folder into an immutable B8G8R8A8 shader
        /// resource view. WPF decodes the file, FormatConvertedBitmap converts it to Bgra32 so the
        /// byte order matches the texture format, and the pixels are copied into a managed array.
        /// That array is pinned and handed to CreateTexture2D as the texture's only initial data.
        /// </summary>
        private void LoadFanLogoTexture()
        {
            string texturePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Textures",
                "fanlogo.png"
            );

            // Fallback path: if the file is not next to the executable, the same relative path is
            // tried in a folder where the bin\Release\ segment is replaced by bin\Debug\. The
            // Replace changes nothing when the base path has no such segment, and the second check
            // then fails again.
            if (!File.Exists(texturePath))
            {
                texturePath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory
                        .Replace(
                            "\\bin\\Release\\",
                            "\\bin\\Debug\\"
                        ),
                    "Textures",
                    "fanlogo.png"
                );
            }

            // A missing file throws; the exception propagates out of InitializeDirect3D to the
            // catch in Start and ends the run before it begins.
            if (!File.Exists(texturePath))
            {
                throw new Exception(
                $"Fan logo texture not found:\n{texturePath}");
            }
            
        // OnLoad caching makes EndInit read the whole file at once instead of decoding lazily.
        // Freeze makes the bitmap immutable, so it can be used from a thread other than the one
        // that created it.
        WpfBitmapImage wpfBitmap = new WpfBitmapImage();

                     wpfBitmap.BeginInit();
                     wpfBitmap.UriSource = 
            new Uri(texturePath, UriKind.Absolute);
                     wpfBitmap.CacheOption = 
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                     wpfBitmap.EndInit();
                     wpfBitmap.Freeze();

            // Converting to Bgra32 guarantees four bytes per pixel in B, G, R, A order whatever
            // the source format, matching Format.B8G8R8A8_UNorm below.
            WpfFormatConvertedBitmap rgbaBitmap =
            new WpfFormatConvertedBitmap(
                     wpfBitmap,
                     WpfPixelFormats.Bgra32,
                     null,
                     0);
            
            int textureWidth = rgbaBitmap.PixelWidth;
            int textureHeight = rgbaBitmap.PixelHeight;
            // Row pitch is the width times 4 bytes, with no padding. A 512-pixel-wide image gives
            // 2,048 bytes per row, and a 512 by 512 image a 1,048,576-byte buffer. CopyPixels and
            // the texture use this same pitch.
            int rowPitch = textureWidth * 4;

            byte[] textureData = new byte[rowPitch * textureHeight];
            rgbaBitmap.CopyPixels(textureData, rowPitch, 0);

            // Pinning stops the garbage collector from moving the array while the device reads
            // from its address. The handle is freed in finally even if texture creation throws.
            var pinnedHandle =
                GCHandle.Alloc(
                    textureData,
                    GCHandleType.Pinned
                );

            try
            {
                // Immutable usage requires the initial data supplied here and forbids later
                // updates. There is only one mip level, so the sampler's mip filtering has a
                // single level to use.
                var textureDescription =
                    new Texture2DDescription
                    {
                        Width = (uint)textureWidth,
                        Height = (uint)textureHeight,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription =
                            new SampleDescription(1, 0),

                        Usage = ResourceUsage.Immutable,
                        BindFlags = BindFlags.ShaderResource,
                        CPUAccessFlags = CpuAccessFlags.None,
                        MiscFlags = ResourceOptionFlags.None
                    };

                var subresourceData =
                    new SubresourceData(
                        pinnedHandle.AddrOfPinnedObject(),
                        (uint)rowPitch
                    );

                ID3D11Texture2D texture =
                    device.CreateTexture2D(
                        textureDescription,
                        new[] { subresourceData }
                    );

                // The view holds its own reference to the texture. Disposing the local texture
                // afterwards releases only this method's reference, and the view stays valid.
                fanLogoTextureView =
                    device.CreateShaderResourceView(
                        texture
                    );

                texture.Dispose();
            }
            finally
            {
                pinnedHandle.Free();
            }
        }

        /// <summary>
        /// Builds a flat annulus from radius 0.63 to 0.67, with 96 segments, around each fan centre
        /// at z -0.285, just outside the 0.58 holes in the front panel. RenderFrame draws it with
        /// MeshType 7, the pixel shader's RGB ring branch.
        /// </summary>
        private void CreateFanRingMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            Vector3[] fanCenters =
            {
                new Vector3(-1.45f, 0f, -0.285f),
                new Vector3(0.00f, 0f, -0.285f),
                new Vector3(1.45f, 0f, -0.285f)
            };

            foreach (Vector3 center in fanCenters)
            {
                AddFanRing(
                    vertices,
                    indices,
                    center,
                    0.630f,
                    0.670f,
                    96
                );
            }

            fanRingIndexCount = indices.Count;

            fanRingVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer
                );

            fanRingIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer
                );
        }

        /// <summary>
        /// Adds a thin closed band per fan through AddThickRing3D: radii 0.714 to 0.718, so 0.004
        /// wide, and 0.05 deep. It is centred at z -0.295, so it spans -0.32 to -0.27, flush with
        /// the front panel at z -0.27.
        /// </summary>
        private void CreateFanBezelMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            Vector3[] fanCenters =
            {
                new Vector3(-1.45f, 0f, -0.295f),
                new Vector3(0.00f, 0f, -0.295f),
                new Vector3(1.45f, 0f, -0.295f)
            };

            foreach (Vector3 center in fanCenters)
            {
                AddThickRing3D(
                    vertices,
                    indices,
                    center,
                    0.714f,
                    0.718f,
                    0.050f,
                    96);
            }

            fanBezelIndexCount = indices.Count;

            fanBezelVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            fanBezelIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Builds a hollow ring with four surfaces: front rim, outer wall, inner wall and rear rim.
        /// Each of the segments+1 angle steps adds four vertices in a fixed order (outer front,
        /// inner front, outer rear, inner rear), which the index loop addresses as baseIndex + 4*i
        /// + k. Surfaces share vertices, so one normal per vertex serves several faces. With 96
        /// segments this gives 388 vertices and 2,304 indices.
        /// </summary>
        private void AddThickRing3D(
    List<Vertex3D> vertices,
    List<uint> indices,
    Vector3 center,
    float innerRadius,
    float outerRadius,
    float depth,
    int segments)
        {
            float frontZ = center.Z - depth / 2f;
            float rearZ = center.Z + depth / 2f;

            uint baseIndex = (uint)vertices.Count;

            for (int i = 0; i <= segments; i++)
            {
                float angle =
                    (float)(i / (double)segments * Math.PI * 2.0);

                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);

                Vector3 outerFront =
                    new Vector3(
                        center.X + cos * outerRadius,
                        center.Y + sin * outerRadius,
                        frontZ);

                Vector3 innerFront =
                    new Vector3(
                        center.X + cos * innerRadius,
                        center.Y + sin * innerRadius,
                        frontZ);

                Vector3 outerRear =
                    new Vector3(
                        center.X + cos * outerRadius,
                        center.Y + sin * outerRadius,
                        rearZ);

                Vector3 innerRear =
                    new Vector3(
                        center.X + cos * innerRadius,
                        center.Y + sin * innerRadius,
                        rearZ);

                Vector3 outwardNormal =
                    Vector3.Normalize(
                        new Vector3(cos, sin, 0f));

                // Front vertices face -Z for the front rim. The outer rear vertex takes the
                // outward normal and the inner rear vertex the inward one, for the outer and inner
                // walls.
                vertices.Add(new Vertex3D(
                    outerFront,
                    new Vector3(0, 0, -1),
                    new Vector2(1, 0)));

                vertices.Add(new Vertex3D(
                    innerFront,
                    new Vector3(0, 0, -1),
                    new Vector2(0, 0)));

                vertices.Add(new Vertex3D(
                    outerRear,
                    outwardNormal,
                    new Vector2(1, 1)));

                vertices.Add(new Vertex3D(
                    innerRear,
                    -outwardNormal,
                    new Vector2(0, 1)));
            }

            for (int i = 0; i < segments; i++)
            {
                // The offsets are computed in long and then cast, so i*4 cannot overflow int
                // before the cast. With the segment counts used here, the results fit easily in
                // uint.
                uint o0 = baseIndex + (uint)(i * 4L);
                uint i0 = baseIndex + (uint)(i * 4L + 1);
                uint or0 = baseIndex + (uint)(i * 4L + 2);
                uint ir0 = baseIndex + (uint)(i * 4L + 3);

                uint o1 = baseIndex + (uint)((i + 1) * 4L);
                uint i1 = baseIndex + (uint)((i + 1) * 4L + 1);
                uint or1 = baseIndex + (uint)((i + 1) * 4L + 2);
                uint ir1 = baseIndex + (uint)((i + 1) * 4L + 3);

                // Front rim
                indices.Add(o0);
                indices.Add(i0);
                indices.Add(o1);

                indices.Add(o1);
                indices.Add(i0);
                indices.Add(i1);

                // Outer wall
                indices.Add(or0);
                indices.Add(o0);
                indices.Add(o1);

                indices.Add(or0);
                indices.Add(o1);
                indices.Add(or1);

                // Inner wall
                indices.Add(i0);
                indices.Add(ir0);
                indices.Add(i1);

                indices.Add(i1);
                indices.Add(ir0);
                indices.Add(ir1);

                // Rear rim
                indices.Add(or0);
                indices.Add(or1);
                indices.Add(ir0);

                indices.Add(ir0);
                indices.Add(or1);
                indices.Add(ir1);
            }
        }

        /// <summary>
        /// Builds a closed cylinder of radius 0.18 with 48 segments per fan, centred at z -0.225.
        /// AddFanHub places its faces at -0.28 and -0.19.
        /// </summary>
        private void CreateFanHubMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            Vector3[] fanCenters =
            {
                new Vector3(-1.45f, 0f, -0.225f),
                new Vector3(0.00f, 0f, -0.225f),
                new Vector3(1.45f, 0f, -0.225f)
            };

            foreach (Vector3 center in fanCenters)
            {
                AddFanHub(
                    vertices,
                    indices,
                    center,
                    0.180f,
                    48);
            }

            fanHubIndexCount = indices.Count;

            fanHubVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            fanHubIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Creates a view of swap-chain buffer 0. The local back-buffer reference is released by
        /// using, and the view keeps its own reference.
        /// </summary>
        private void CreateRenderTarget()
        {
            using var backBuffer =
                swapChain.GetBuffer<ID3D11Texture2D>(0);

            renderTargetView =
                device.CreateRenderTargetView(backBuffer);
        }

        /// <summary>
        /// A 24-bit depth plus 8-bit stencil buffer at the window size. It must match the back
        /// buffer's size, because a render target and a depth view bound together need equal
        /// dimensions. RenderFrame clears only the depth part, to 1.0, each frame.
        /// </summary>
        private void CreateDepthBuffer()
        {
            var depthDescription =
                new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.D24_UNorm_S8_UInt,

                    SampleDescription =
                        new SampleDescription(1, 0),

                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.DepthStencil,
                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None
                };

            depthBuffer =
                device.CreateTexture2D(depthDescription);

            depthStencilView =
                device.CreateDepthStencilView(depthBuffer);
        }

        /// <summary>
        /// LessEqual rather than Less lets a surface at exactly the same depth as an earlier one
        /// still pass, so parts that share a plane show the one drawn later. The disabled state is
        /// for the offscreen passes, which bind no depth view.
        /// </summary>
        private void CreateRenderStates()
        {
            depthEnabledState =
                device.CreateDepthStencilState(
                    new DepthStencilDescription
                    {
                        DepthEnable = true,
                        DepthWriteMask = DepthWriteMask.All,
                        DepthFunc = ComparisonFunction.LessEqual
                    });

            depthDisabledState =
                device.CreateDepthStencilState(
                    new DepthStencilDescription
                    {
                        DepthEnable = false,
                        DepthWriteMask = DepthWriteMask.Zero,
                        DepthFunc = ComparisonFunction.Always
                    });
        }

        /// <summary>
        /// The size comes from SceneBufferData: 2 matrices (128 bytes), 10 light vectors (160),
        /// Color (16), four floats packed into one 16-byte register, 8 point-light vectors (128)
        /// and the settings vector (16), 464 bytes in total. That is a multiple of 16, as constant
        /// buffers require. Default usage means the buffer is filled with UpdateSubresource rather
        /// than Map.
        /// </summary>
        private void CreateSceneBuffer()
        {
            var description = new BufferDescription
            {
                ByteWidth = (uint)Marshal.SizeOf<SceneBufferData>(),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ConstantBuffer,
                CPUAccessFlags = CpuAccessFlags.None
            };

            sceneConstantBuffer = device.CreateBuffer(description);
        }

        /// <summary>
        /// Builds the card shroud. It has a perforated front plate with three round fan openings, a
        /// plate at z 0.27 on the far side, chamfered strips joining the front plate to the top and
        /// bottom walls, and left and right end walls that each leave an open window. Everything
        /// goes into one buffer drawn with MeshType 0. The default shader branch lights normal
        /// faces and paints faces whose UV.x is above 2, which come from AddInteriorQuad, a flat
        /// near-black.
        /// </summary>
        private void CreateBodyMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            // Extents: x spans -2.4 to 2.4, y spans -0.925 to 0.925, and z runs from -0.27 (the
            // front, toward the camera) to 0.27. wallThickness sets the 0.12 chamfer between the
            // edge of the front plate and the top and bottom walls.
            float bankLength = 2.4f;
            float outerWidth = 0.925f;

            float frontZ = -0.27f;
            float rearZ = 0.27f;

            float wallThickness = 0.12f;

            Vector3 frontTopLeft =
                new Vector3(-bankLength, outerWidth - wallThickness, frontZ);

            Vector3 frontTopRight =
                new Vector3(bankLength, outerWidth - wallThickness, frontZ);

            Vector3 frontBottomLeft =
                new Vector3(-bankLength, -outerWidth + wallThickness, frontZ);

            Vector3 frontBottomRight =
                new Vector3(bankLength, -outerWidth + wallThickness, frontZ);

            // Despite their names, these rear corners sit at z -0.15 on the full outer width. They
            // form the back edge of the chamfer that starts at the front plate's ±0.805 edge.
            Vector3 rearTopLeft =
                new Vector3(-bankLength, outerWidth, frontZ + wallThickness);

            Vector3 rearTopRight =
                new Vector3(bankLength, outerWidth, frontZ + wallThickness);

            Vector3 rearBottomLeft =
                new Vector3(-bankLength, -outerWidth, frontZ + wallThickness);

            Vector3 rearBottomRight =
                new Vector3(bankLength, -outerWidth, frontZ + wallThickness);

            // Corners of the plate at z 0.27, the side facing away from the camera when the
            // rotation starts.
            Vector3 exteriorFrontTopLeft =
                new Vector3(-bankLength, outerWidth, rearZ);

            Vector3 exteriorFrontTopRight =
                new Vector3(bankLength, outerWidth, rearZ);

            Vector3 exteriorFrontBottomLeft =
                new Vector3(-bankLength, -outerWidth, rearZ);

            Vector3 exteriorFrontBottomRight =
                new Vector3(bankLength, -outerWidth, rearZ);

            // Front frame with precise fan holes
            AddFrontPanelWithFanCutouts(
                vertices,
                indices,
                -bankLength,
                bankLength,
                -outerWidth + wallThickness,
                outerWidth - wallThickness,
                frontZ,
                0.58f
            );

            // Exterior panel facing the user
            AddCustomQuad(
                vertices,
                indices,
                exteriorFrontTopRight,
                exteriorFrontTopLeft,
                exteriorFrontBottomLeft,
                exteriorFrontBottomRight
            );

            // Interior rear panel
            AddCustomQuad(
                vertices,
                indices,
                rearTopLeft,
                rearTopRight,
                frontTopRight,
                frontTopLeft
            );

            // The bottom chamfer seen from outside. The AddInteriorQuad call that follows repeats
            // it with the corners in reverse order, so the other side is drawn with the dark
            // interior UVs.
            AddCustomQuad(
                vertices,
                indices,
                frontBottomLeft,
                frontBottomRight,
                rearBottomRight,
                rearBottomLeft
            );

            AddInteriorQuad(
                vertices,
                indices,
                rearBottomLeft,
                rearBottomRight,
                frontBottomRight,
                frontBottomLeft
            );

            // Top and bottom wall
            AddCustomQuad(
                vertices,
                indices,
                rearTopLeft,
                exteriorFrontTopLeft,
                exteriorFrontTopRight,
                rearTopRight
            );

            AddCustomQuad(
                vertices,
                indices,
                exteriorFrontBottomLeft,
                rearBottomLeft,
                rearBottomRight,
                exteriorFrontBottomRight
            );

            AddInteriorQuad(
                vertices,
                indices,
                exteriorFrontBottomRight,
                rearBottomRight,
                rearBottomLeft,
                exteriorFrontBottomLeft
            );

            // Visible side wall
            float sideX = -bankLength;

            // The left end wall keeps a window open for y -0.45 to 0.45 and z -0.08 to 0.18. The
            // quads below fill everything around it, and the two window-height pieces cover z
            // -0.27 to -0.08 and z 0.18 to 0.27.
            float windowBottom = -0.45f;
            float windowTop = 0.45f;

            float edgeTop = 0.18f;
            float edgeBottom = -0.08f;

            Vector3 sideTop =
                new Vector3(sideX, outerWidth - wallThickness, rearZ);

            Vector3 sideBottom =
                new Vector3(sideX, -outerWidth + wallThickness, rearZ);

            AddCustomQuad(
                vertices,
                indices,
                exteriorFrontTopLeft,
                rearTopLeft,
                frontTopLeft,
                sideTop
            );

            AddCustomQuad(
                vertices,
                indices,
                sideTop,
                frontTopLeft,
                new Vector3(sideX, windowTop, frontZ),
                new Vector3(sideX, windowTop, rearZ)
            );

            AddCustomQuad(
                vertices,
                indices,
                new Vector3(sideX, windowBottom, rearZ),
                new Vector3(sideX, windowBottom, frontZ),
                frontBottomLeft,
                sideBottom
            );

            AddCustomQuad(
                vertices,
                indices,
                sideBottom,
                frontBottomLeft,
                rearBottomLeft,
                exteriorFrontBottomLeft
            );

            AddCustomQuad(
                vertices,
                indices,
                new Vector3(sideX, windowTop, edgeBottom),
                new Vector3(sideX, windowTop, frontZ),
                new Vector3(sideX, windowBottom, frontZ),
                new Vector3(sideX, windowBottom, edgeBottom)
            );

            AddCustomQuad(
                vertices,
                indices,
                new Vector3(sideX, windowTop, rearZ),
                new Vector3(sideX, windowTop, edgeTop),
                new Vector3(sideX, windowBottom, edgeTop),
                new Vector3(sideX, windowBottom, rearZ)
            );

            // Right wall / PCIe edge
            float rightSideX = bankLength;

            // The right end wall at x 2.4, where the bracket sits, has a taller opening: y -0.58
            // to 0.58 and z -0.08 to 0.20.
            float rightWindowBottom = -0.58f;
            float rightWindowTop = 0.58f;

            float rightEdgeTop = 0.20f;
            float rightEdgeBottom = -0.08f;

            Vector3 rightTop =
                new Vector3(rightSideX, outerWidth - wallThickness, rearZ);

            Vector3 rightBottom =
                new Vector3(rightSideX, -outerWidth + wallThickness, rearZ);

            AddCustomQuad(
                vertices,
                indices,
                rearTopRight,
                exteriorFrontTopRight,
                rightTop,
                frontTopRight);

            AddCustomQuad(
                vertices,
                indices,
                frontTopRight,
                rightTop,
                new Vector3(rightSideX, rightWindowTop, rearZ),
                new Vector3(rightSideX, rightWindowTop, frontZ)
            );

            AddCustomQuad(
                vertices,
                indices,
                new Vector3(rightSideX, rightWindowBottom, frontZ),
                new Vector3(rightSideX, rightWindowBottom, rearZ),
                rightBottom,
                frontBottomRight
            );

            AddCustomQuad(
                vertices,
                indices,
                frontBottomRight,
                rightBottom,
                exteriorFrontBottomRight,
                rearBottomRight
            );

            AddCustomQuad(
                vertices,
                indices,
                new Vector3(rightSideX, rightWindowTop, frontZ),
                new Vector3(rightSideX, rightWindowTop, rightEdgeBottom),
                new Vector3(rightSideX, rightWindowBottom, rightEdgeBottom),
                new Vector3(rightSideX, rightWindowBottom, frontZ)
            );

            AddCustomQuad(
                vertices,
                indices,
                new Vector3(rightSideX, rightWindowTop, rightEdgeTop),
                new Vector3(rightSideX, rightWindowTop, rearZ),
                new Vector3(rightSideX, rightWindowBottom, rearZ),
                new Vector3(rightSideX, rightWindowBottom, rightEdgeTop)
            );

            // Counted after every piece has been added; the front plate alone contributes most of
            // the indices.
            bodyIndexCount = indices.Count;

            bodyVertexBuffer = device.CreateBuffer(vertices.ToArray(), BindFlags.VertexBuffer);
            bodyIndexBuffer = device.CreateBuffer(indices.ToArray(), BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Approximates circular holes by dividing the rectangle into a 960 by 480 grid and
        /// skipping every cell whose centre lies inside any fan circle, so hole edges are stepped
        /// at cell resolution. Each kept cell emits an outward quad and a mirrored interior quad,
        /// which is 8 vertices and 12 indices.
        /// </summary>
        private void AddFrontPanelWithFanCutouts(
            List<Vertex3D> vertices,
            List<uint> indices,
            float left,
            float right,
            float bottom,
            float top,
            float z,
            float fanRadius)
        {
            Vector2[] fanCenters =
            {
                new Vector2(-1.45f, 0f),
                new Vector2(0f, 0f),
                new Vector2(1.45f, 0f)
            };

            // Worked size for the arguments from CreateBodyMesh: cells are 4.8/960 = 0.005 wide
            // and 1.61/480 ≈ 0.0034 high, 460,800 cells in total. The three holes of radius 0.58
            // cover about 3.17 of the 7.73 units of area, so roughly 270,000 cells remain. That
            // gives over 2 million vertices and over 3 million indices.
            int columns = 960;
            int rows = 480;

            float cellWidth = (right - left) / columns;
            float cellHeight = (top - bottom) / rows;

            float fanRadiusSquared = fanRadius * fanRadius;

            for (int row = 0; row < rows; row++)
            {
                float cy0 = bottom + row * cellHeight;
                float cy1 = cy0 + cellHeight;

                float centerY = (cy0 + cy1) * 0.5f;

                for (int column = 0; column < columns; column++)
                {
                    float cx0 = left + column * cellWidth;
                    float cx1 = cx0 + cellWidth;

                    float centerX = (cx0 + cx1) * 0.5f;

                    bool insideFanHole = false;

                    for (int fan = 0; fan < fanCenters.Length; fan++)
                    {
                        float dx = centerX - fanCenters[fan].X;
                        float dy = centerY - fanCenters[fan].Y;

                        // Comparing squared distances avoids a square root per cell. A cell centre
                        // lying exactly on the radius counts as outside, so that cell is kept.
                        if (dx * dx + dy * dy < fanRadiusSquared)
                        {
                            insideFanHole = true;
                            break;
                        }
                    }

                    if (insideFanHole)
                        continue;

                    AddCustomQuad(
                        vertices,
                        indices,
                        new Vector3(cx0, cy1, z),
                        new Vector3(cx1, cy1, z),
                        new Vector3(cx1, cy0, z),
                        new Vector3(cx0, cy0, z)
                    );

                    AddInteriorQuad(
                        vertices,
                        indices,
                        new Vector3(cx0, cy0, z),
                        new Vector3(cx1, cy0, z),
                        new Vector3(cx1, cy1, z),
                        new Vector3(cx0, cy1, z)
                    );
                }
            }
        }

        /// <summary>
        /// Emits four vertices sharing a flat normal from cross(p1 - p0, p2 - p0), and the
        /// triangles (0,2,1) and (0,3,2). The caller's corner order therefore decides both the
        /// normal direction and which side survives the default back-face culling. UVs run (0,1),
        /// (0,0), (1,0), (1,1) in corner order. If the first three corners are collinear, the cross
        /// product is zero and the normal becomes NaN.
        /// </summary>
        private void AddCustomQuad(
            List<Vertex3D> vertices, 
            List<uint> indices, 
            Vector3 p0, 
            Vector3 p1, 
            Vector3 p2, 
            Vector3 p3)
        {
            Vector3 normal = Vector3.Normalize(Vector3.Cross(p1 - p0, p2 - p0));
            uint index = (uint)vertices.Count;

            vertices.Add(new Vertex3D(p0, normal, new Vector2(0, 1)));
            vertices.Add(new Vertex3D(p1, normal, new Vector2(0, 0)));
            vertices.Add(new Vertex3D(p2, normal, new Vector2(1, 0)));
            vertices.Add(new Vertex3D(p3, normal, new Vector2(1, 1)));

            indices.Add(index);
            indices.Add(index + 2);
            indices.Add(index + 1);

            indices.Add(index);
            indices.Add(index + 3);
            indices.Add(index + 2);
        }

        /// <summary>
        /// Same geometry and triangle order as AddCustomQuad, but UV.x runs from 3 to 4 instead of
        /// 0 to 1. The default branch of the main pixel shader tests UV.x &gt; 2.0 and returns a
        /// fixed dark colour for these faces. Callers pass the corners in reverse order so these
        /// faces point the other way.
        /// </summary>
        private void AddInteriorQuad(
            List<Vertex3D> vertices,
            List<uint> indices,
            Vector3 p0,
            Vector3 p1,
            Vector3 p2,
            Vector3 p3)
        {
            Vector3 normal =
                Vector3.Normalize(
                    Vector3.Cross(p1 - p0, p2 - p0));

            uint index = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                p0,
                normal,
                new Vector2(3, 1)));

            vertices.Add(new Vertex3D(
                p1,
                normal,
                new Vector2(3, 0)));

            vertices.Add(new Vertex3D(
                p2,
                normal,
                new Vector2(4, 0)));

            vertices.Add(new Vertex3D(
                p3,
                normal,
                new Vector2(4, 1)));

            indices.Add(index);
            indices.Add(index + 2);
            indices.Add(index + 1);

            indices.Add(index);
            indices.Add(index + 3);
            indices.Add(index + 2);
        }

        /// <summary>
        /// Builds one eleven-blade rotor of radius 0.68 at the origin; RenderFrame positions and
        /// spins three copies of it.
        /// </summary>
        private void CreateFanBladeMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            AddFanBlades(vertices, indices, Vector3.Zero, 0.68f);

            fanBladeIndexCount = indices.Count;

            fanBladeVertexBuffer =
                device.CreateBuffer(vertices.ToArray(), BindFlags.VertexBuffer);

            fanBladeIndexBuffer =
                device.CreateBuffer(indices.ToArray(), BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Builds an axis-aligned box from a centre and a full size: six faces of four vertices
        /// each with explicit axis normals, 24 vertices and 36 indices per box. Separate vertices
        /// per face let every face keep a sharp normal instead of sharing corner normals.
        /// </summary>
        private void AddBox(List<Vertex3D> vertices, List<uint> indices, Vector3 center, Vector3 size)
        {
            float hx = size.X / 2f;
            float hy = size.Y / 2f;
            float hz = size.Z / 2f;

            AddFace(vertices, indices,
                new Vector3(0, 0, -1),
                center + new Vector3(-hx, -hy, -hz),
                center + new Vector3(-hx, hy, -hz),
                center + new Vector3(hx, hy, -hz),
                center + new Vector3(hx, -hy, -hz));

            AddFace(vertices, indices,
                new Vector3(0, 0, 1),
                center + new Vector3(hx, -hy, hz),
                center + new Vector3(hx, hy, hz),
                center + new Vector3(-hx, hy, hz),
                center + new Vector3(-hx, -hy, hz));

            AddFace(vertices, indices,
                new Vector3(0, 1, 0),
                center + new Vector3(-hx, hy, -hz),
                center + new Vector3(-hx, hy, hz),
                center + new Vector3(hx, hy, hz),
                center + new Vector3(hx, hy, -hz));

            AddFace(vertices, indices,
                new Vector3(0, -1, 0),
                center + new Vector3(-hx, -hy, hz),
                center + new Vector3(-hx, -hy, -hz),
                center + new Vector3(hx, -hy, -hz),
                center + new Vector3(hx, -hy, hz));

            AddFace(vertices, indices,
                new Vector3(-1, 0, 0),
                center + new Vector3(-hx, -hy, hz),
                center + new Vector3(-hx, hy, hz),
                center + new Vector3(-hx, hy, -hz),
                center + new Vector3(-hx, -hy, -hz));

            AddFace(vertices, indices,
                new Vector3(1, 0, 0),
                center + new Vector3(hx, -hy, -hz),
                center + new Vector3(hx, hy, -hz),
                center + new Vector3(hx, hy, hz),
                center + new Vector3(hx, -hy, hz));
        }

        /// <summary>
        /// Same layout and triangle order as AddCustomQuad, except that the caller supplies the
        /// normal instead of it being derived from the corners.
        /// </summary>
        private void AddFace(List<Vertex3D> vertices, List<uint> indices, Vector3 normal, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            uint index = (uint)vertices.Count;

            vertices.Add(new Vertex3D(p0, normal, new Vector2(0, 1)));
            vertices.Add(new Vertex3D(p1, normal, new Vector2(0, 0)));
            vertices.Add(new Vertex3D(p2, normal, new Vector2(1, 0)));
            vertices.Add(new Vertex3D(p3, normal, new Vector2(1, 1)));

            indices.Add(index);
            indices.Add(index + 2);
            indices.Add(index + 1);

            indices.Add(index);
            indices.Add(index + 3);
            indices.Add(index + 2);
        }

        /// <summary>
        /// Builds a flat strip of segments+1 inner/outer vertex pairs, all facing -Z. UV.x runs
        /// from 0 at the inner edge to 1 at the outer edge. The RGB ring shader takes
        /// frac(Time*0.15 + UV.x), so each radial line across the ring shows one full hue cycle,
        /// the same at every angle. The pattern shifts through a whole cycle every 1/0.15 ≈ 6.7
        /// seconds.
        /// </summary>
        private void AddFanRing(
            List<Vertex3D> vertices,
            List<uint> indices,
            Vector3 center,
            float innerRadius,
            float outerRadius,
            int segments)
        {
            uint baseIndex = (uint)vertices.Count;

            for (int i = 0; i <= segments; i++)
            {
                float angle = (float)(i / (double)segments * Math.PI * 2.0);

                Vector3 inner =
                    center +
                    new Vector3(
                        (float)Math.Cos(angle) * innerRadius,
                        (float)Math.Sin(angle) * innerRadius,
                        0);

                Vector3 outer =
                    center +
                    new Vector3(
                        (float)Math.Cos(angle) * outerRadius,
                        (float)Math.Sin(angle) * outerRadius,
                        0);

                vertices.Add(new Vertex3D(
                    inner,
                    new Vector3(0, 0, -1),
                    new Vector2(0, 0)));

                vertices.Add(new Vertex3D(
                    outer,
                    new Vector3(0, 0, -1),
                    new Vector2(1, 1)));
            }

            for (int i = 0; i < segments; i++)
            {
                uint inner0 = baseIndex + (uint)(i * 2);
                uint outer0 = baseIndex + (uint)(i * 2 + 1);
                uint inner1 = baseIndex + (uint)(i * 2 + 2);
                uint outer1 = baseIndex + (uint)(i * 2 + 3);

                indices.Add(inner0);
                indices.Add(outer0);
                indices.Add(inner1);

                indices.Add(inner1);
                indices.Add(outer0);
                indices.Add(outer1);
            }
        }

        /// <summary>
        /// Builds a closed cylinder from three vertex groups. There is a front cap fan at center.Z
        /// - 0.055 facing -Z, a rear cap fan at center.Z + 0.035 facing +Z, and a side wall with
        /// its own radial normals. The 0.09 total depth is fixed here, not passed in. With 48
        /// segments this gives 198 vertices and 576 indices.
        /// </summary>
        private void AddFanHub(
            List<Vertex3D> vertices,
            List<uint> indices,
            Vector3 center,
            float radius,
            int segments)
        {
            float frontZ = center.Z - 0.055f;
            float rearZ = center.Z + 0.035f;
            
            uint frontCenter = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                new Vector3(center.X, center.Y, frontZ),
                new Vector3(0, 0, -1),
                new Vector2(.5f, .5f)
            ));

            uint frontStart = (uint)vertices.Count;

            for (int i = 0; i <= segments; i++)
            {
                float angle =
                    (float)(i / (double)segments * Math.PI * 2.0);

                float x = (float)Math.Cos(angle);
                float y = (float)Math.Sin(angle);

                vertices.Add(new Vertex3D(
                    new Vector3(
                        center.X + x * radius,
                        center.Y + y * radius,
                        frontZ),
                    new Vector3(0, 0, -1),
                    new Vector2(.5f + x * .5f, .5f + y * .5f)
                ));
            }

            for (int i = 0; i < segments; i++)
            {
                indices.Add(frontCenter);
                indices.Add(frontStart + (uint)i);
                indices.Add(frontStart + (uint)i + 1);
            }
            
            uint rearCenter = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                new Vector3(center.X, center.Y, rearZ),
                new Vector3(0, 0, 1),
                new Vector2(.5f, .5f)
            ));

            uint rearStart = (uint)vertices.Count;

            for (int i = 0; i <= segments; i++)
            {
                float angle =
                    (float)(i / (double)segments * Math.PI * 2.0);

                float x = (float)Math.Cos(angle);
                float y = (float)Math.Sin(angle);

                vertices.Add(new Vertex3D(
                    new Vector3(
                        center.X + x * radius,
                        center.Y + y * radius,
                        rearZ),
                    new Vector3(0, 0, 1),
                    new Vector2(.5f + x * .5f, .5f + y * .5f)
                ));
            }

            // The rear fan winds (centre, k+1, k), the reverse of the front cap, so this cap faces
            // +Z, away from the front one.
            for (int i = 0; i < segments; i++)
            {
                indices.Add(rearCenter);
                indices.Add(rearStart + (uint)i + 1);
                indices.Add(rearStart + (uint)i);
            }
            
            uint side = (uint)vertices.Count;

            for (int i = 0; i <= segments; i++)
            {
                float angle =
                    (float)(i / (double)segments * Math.PI * 2.0);

                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);

                Vector3 normal = new Vector3(cos, sin, 0);

                vertices.Add(new Vertex3D(
                    new Vector3(
                        center.X + cos * radius,
                        center.Y + sin * radius,
                        frontZ),
                    normal,
                    new Vector2((float)i / segments, 0)
                ));

                vertices.Add(new Vertex3D(
                    new Vector3(
                        center.X + cos * radius,
                        center.Y + sin * radius,
                        rearZ),
                    normal,
                    new Vector2((float)i / segments, 1)
                ));
            }

           
            for (int i = 0; i < segments; i++)
            {
                uint a = side + (uint)(i * 2);
                uint b = a + 1;
                uint c = side + (uint)((i + 1) * 2);
                uint d = c + 1;

                indices.Add(a);
                indices.Add(b);
                indices.Add(c);

                indices.Add(c);
                indices.Add(b);
                indices.Add(d);
            }
        }
        
        /// <summary>
        /// Each of the 11 blades is a five-point outline, spaced 360/11 ≈ 32.7 degrees apart and
        /// extruded 0.07 thick between a front and a rear plate. The per-point z offsets, from 0.03
        /// down to -0.03, twist the blade out of a single plane. The front and rear caps are three
        /// triangles each, and five side quads close the outline.
        /// </summary>
        private void AddFanBlades(List<Vertex3D> vertices, List<uint> indices, Vector3 center, float radius)
        {
            int bladeCount = 11;

            float bladeThickness = 0.07f;
            float frontPlate = -bladeThickness * 0.5f;
            float rearPlate = bladeThickness * 0.5f;

            for (int blade = 0; blade < bladeCount; blade++)
            {
                float startAngle = (float)(blade / (double)bladeCount * Math.PI * 2.0);

                float innerRadius = radius * 0.10f;
                float middleRadius = radius * 0.3f;
                float outerRadius = radius * 0.9f;

                float sweep = 0.9f;
                float tailAngle = 0.5f;

                // The outline starts near the hub at 10% of the radius, runs out along the leading
                // edge to 90% of the radius, follows a 0.5 rad arc at that radius, and returns
                // through a mid-radius point. Blades therefore reach 0.612 when the radius is
                // 0.68.
                Vector2[] points =
                {
                    new Vector2((float)Math.Cos(startAngle - 0.08f) * innerRadius, (float)Math.Sin(startAngle - 0.08f) * innerRadius),
                    new Vector2((float)Math.Cos(startAngle + sweep * 0.35f) * middleRadius, (float)Math.Sin(startAngle + sweep * 0.35f) * middleRadius),
                    new Vector2((float)Math.Cos(startAngle + sweep) * outerRadius, (float)Math.Sin(startAngle + sweep) * outerRadius),
                    new Vector2((float)Math.Cos(startAngle + sweep + tailAngle) * outerRadius, (float)Math.Sin(startAngle + sweep + tailAngle) * outerRadius),
                    new Vector2((float)Math.Cos(startAngle + 0.12f) * middleRadius, (float)Math.Sin(startAngle + 0.12f) * middleRadius)
                };

                float[] zOffsets =
                {
                    0.03f,
                    0.018f,
                    -0.02f,
                    -0.03f,
                    0.012f
                };
                
                Vector3[] frontPoints = new Vector3[5];
                Vector3[] rearPoints = new Vector3[5];

                for (int i = 0; i < 5; i++)
                {
                    frontPoints[i] =
                        center +
                        new Vector3(
                            points[i].X,
                            points[i].Y,
                            zOffsets[i] + frontPlate);

                    rearPoints[i] =
                        center +
                        new Vector3(
                            points[i].X,
                            points[i].Y,
                            zOffsets[i] + rearPlate);
                }

                Vector3 frontNormal =
                    Vector3.Normalize(
                        Vector3.Cross(
                            frontPoints[1] - frontPoints[0],
                            frontPoints[4] - frontPoints[0]));

                // The sign of the cross product depends on the twisted outline, so it is forced to
                // point toward -Z, at the camera; the rear cap then takes the exact opposite
                // normal.
                if (frontNormal.Z > 0)
                    frontNormal = -frontNormal;

                uint frontStart = (uint)vertices.Count;

                for (int i = 0; i < 5; i++)
                {
                    vertices.Add(new Vertex3D(
                        frontPoints[i],
                        frontNormal,
                        new Vector2(
                            i == 0 ? 0f : i == 2 || i == 3 ? 1f : 0.5f,
                            i >= 3 ? 1f : 0f)));
                }

                // The front cap is made of the triangles (0,1,4), (1,2,3) and (1,3,4) over the
                // five outline points. The rear cap lists the same triangles in reversed order.
                indices.Add(frontStart + 0);
                indices.Add(frontStart + 1);
                indices.Add(frontStart + 4);

                indices.Add(frontStart + 1);
                indices.Add(frontStart + 2);
                indices.Add(frontStart + 3);

                indices.Add(frontStart + 1);
                indices.Add(frontStart + 3);
                indices.Add(frontStart + 4);
                
                Vector3 rearNormal = -frontNormal;

                uint rearStart = (uint)vertices.Count;

                for (int i = 0; i < 5; i++)
                {
                    vertices.Add(new Vertex3D(
                        rearPoints[i],
                        rearNormal,
                        new Vector2(
                            i == 0 ? 0f : i == 2 || i == 3 ? 1f : 0.5f,
                            i >= 3 ? 1f : 0f)));
                }

                indices.Add(rearStart + 0);
                indices.Add(rearStart + 4);
                indices.Add(rearStart + 1);

                indices.Add(rearStart + 1);
                indices.Add(rearStart + 3);
                indices.Add(rearStart + 2);

                indices.Add(rearStart + 1);
                indices.Add(rearStart + 4);
                indices.Add(rearStart + 3);

                // Side walls: each outline edge from i to i+1, with 4 wrapping back to 0, becomes
                // a quad. Its normal comes from the edge and the blade thickness, and is flipped
                // if it points toward the rotor axis, judged against the XY offset of the quad's
                // midpoint from center.
                for (int i = 0; i < 5; i++)
                {
                    int next = (i + 1) % 5;

                    Vector3 e1 = frontPoints[next] - frontPoints[i];
                    Vector3 e2 = rearPoints[i] - frontPoints[i];

                    Vector3 normal =
                        Vector3.Normalize(
                            Vector3.Cross(e2, e1));

                    Vector3 midpoint =
                        (frontPoints[i] +
                         frontPoints[next] +
                         rearPoints[i] +
                         rearPoints[next]) * 0.25f;

                    Vector3 outward =
                        new Vector3(
                            midpoint.X - center.X,
                            midpoint.Y - center.Y,
                            0f);

                    if (Vector3.Dot(normal, outward) < 0f)
                        normal = -normal;

                    uint edgeStart = (uint)vertices.Count;

                    vertices.Add(new Vertex3D(frontPoints[i], normal, new Vector2(0, 0)));
                    vertices.Add(new Vertex3D(frontPoints[next], normal, new Vector2(1, 0)));
                    vertices.Add(new Vertex3D(rearPoints[next], normal, new Vector2(1, 1)));
                    vertices.Add(new Vertex3D(rearPoints[i], normal, new Vector2(0, 1)));

                    indices.Add(edgeStart);
                    indices.Add(edgeStart + 1);
                    indices.Add(edgeStart + 2);

                    indices.Add(edgeStart);
                    indices.Add(edgeStart + 2);
                    indices.Add(edgeStart + 3);
                }
            }
        }
        
        /// <summary>
        /// Compiles the main scene vertex and pixel shaders from embedded HLSL at run time with the
        /// Vortice D3DCompiler. It then builds the input layout against the vertex shader bytecode,
        /// so the layout's semantics are checked against the shader input. Both shaders declare the
        /// same SceneBuffer at b0, which must match SceneBufferData byte for byte.
        /// </summary>
        private void LoadShaders()
        {
            // The vertex shader transforms positions by WorldViewProjection for the screen and by
            // World for the pixel shader's lighting. It rotates the normal by World with w set to
            // 0, so translation is ignored. The normal is not corrected for non-uniform scale, and
            // no world matrix built in this class contains scaling.
            string vertexShaderSource = @"
cbuffer SceneBuffer : register(b0)
{
    matrix WorldViewProjection;
    matrix World;

    float4 LightDirection1;
    float4 LightDirection2;
    float4 LightDirection3;
    float4 LightDirection4;
    float4 LightDirection5;

    float4 LightColor1;
    float4 LightColor2;
    float4 LightColor3;
    float4 LightColor4;
    float4 LightColor5;

    float4 Color;

    float LightCount;
    float Time;
    float Intensity;
    float MeshType;

    float4 PointLightData1;
    float4 PointLightData2;
    float4 PointLightData3;
    float4 PointLightData4;

    float4 PointLightColor1;
    float4 PointLightColor2;
    float4 PointLightColor3;
    float4 PointLightColor4;

    float4 PointLightSettings;
};

struct VS_INPUT
{
    float3 Position : POSITION;
    float3 Normal : NORMAL;
    float2 UV : TEXCOORD0;
};

struct VS_OUTPUT
{
    float4 Position : SV_POSITION;
    float3 WorldNormal : NORMAL;
    float3 WorldPos : TEXCOORD1;
    float2 UV : TEXCOORD0;
};

VS_OUTPUT main(VS_INPUT input)
{
    VS_OUTPUT output;

    float4 worldPos =
        mul(float4(input.Position, 1.0), World);

    output.Position =
        mul(float4(input.Position, 1.0), WorldViewProjection);

    output.WorldNormal =
        mul(float4(input.Normal, 0.0), World).xyz;

    output.WorldPos = worldPos.xyz;
    output.UV = input.UV;

    return output;
}";
            
// Chooses a material by MeshType ranges, tested in this order: 51 fan logo, 21 backplate, 31 PCB,
// 41 textured lit, above 8.5 the offscreen stress loop, above 6.5 the RGB ring, 4 background,
// above 2.5 special (lit colour plus red Fresnel), above 0.5 blades, else default. A value of 21
// is caught before the > 8.5 test, while 9 falls through to stress. Lighting uses a fixed -Z view
// direction, and point lights attenuate as 1/(1 + 0.45d + 0.08d²), about 0.45 at d = 2.
string pixelShaderSource = @"
cbuffer SceneBuffer : register(b0)
{
    matrix WorldViewProjection;
    matrix World;

    float4 LightDirection1;
    float4 LightDirection2;
    float4 LightDirection3;
    float4 LightDirection4;
    float4 LightDirection5;

    float4 LightColor1;
    float4 LightColor2;
    float4 LightColor3;
    float4 LightColor4;
    float4 LightColor5;

    float4 Color;

    float LightCount;
    float Time;
    float Intensity;
    float MeshType;

    float4 PointLightData1;
    float4 PointLightData2;
    float4 PointLightData3;
    float4 PointLightData4;

    float4 PointLightColor1;
    float4 PointLightColor2;
    float4 PointLightColor3;
    float4 PointLightColor4;

    float4 PointLightSettings;
};

struct PS_INPUT
{
    float4 Position : SV_POSITION;
    float3 WorldNormal : NORMAL;
    float3 WorldPos : TEXCOORD1;
    float2 UV : TEXCOORD0;
};

Texture2D BackplateTexture : register(t0);
Texture2D BackgroundTexture : register(t1);
SamplerState TextureSampler : register(s0);

float4 main(
    PS_INPUT input,
    bool isFrontFace : SV_IsFrontFace) : SV_TARGET
{
    float3 normal =
        normalize(input.WorldNormal);

    float3 baseColor =
        Color.rgb;

    float3 totalLight =
        float3(0.0, 0.0, 0.0);

    float3 totalSpec =
        float3(0.0, 0.0, 0.0);

    float3 viewDir =
        normalize(float3(0, 0, -1));

    // =========================================================
    // DIRECTIONAL LIGHTS
    // =========================================================

    float4 lightDirs[5] =
    {
        LightDirection1,
        LightDirection2,
        LightDirection3,
        LightDirection4,
        LightDirection5
    };

    float4 lightCols[5] =
    {
        LightColor1,
        LightColor2,
        LightColor3,
        LightColor4,
        LightColor5
    };

    [loop]
    for (int li = 0; li < 5; li++)
    {
        if (li >= (int)LightCount)
            break;

        float3 lightDir =
            normalize(-lightDirs[li].xyz);

        float3 lightColor =
            lightCols[li].rgb;

        float diffuse =
            saturate(
                dot(
                    normal,
                    lightDir));

        float3 halfDir =
            normalize(
                lightDir +
                viewDir);

        float spec =
            pow(
                saturate(
                    dot(
                        normal,
                        halfDir)),
                18.0);

        totalLight +=
            lightColor *
            diffuse;

        totalSpec +=
            lightColor *
            spec;
    }

    // =========================================================
    // POINT LIGHTS
    // =========================================================

    float4 pointData[4] =
    {
        PointLightData1,
        PointLightData2,
        PointLightData3,
        PointLightData4
    };

    float4 pointColors[4] =
    {
        PointLightColor1,
        PointLightColor2,
        PointLightColor3,
        PointLightColor4
    };

    int pointCount =
        (int)PointLightSettings.x;

    [loop]
    for (int pi = 0; pi < 4; pi++)
    {
        if (pi >= pointCount)
            break;

        float3 pointLightPos =
            pointData[pi].xyz;

        float pointIntensity =
            pointData[pi].w;

        float3 pointDir =
            normalize(
                pointLightPos -
                input.WorldPos);

        float pointDiffuse =
            saturate(
                dot(
                    normal,
                    pointDir));

        float pointDistance =
            length(
                pointLightPos -
                input.WorldPos);

        float attenuation =
            1.0 /
            (
                1.0 +
                pointDistance * 0.45 +
                pointDistance *
                pointDistance *
                0.08
            );

        float3 pointColor =
            pointColors[pi].rgb;

        totalLight +=
            pointColor *
            pointDiffuse *
            attenuation *
            pointIntensity;

        float3 pointHalf =
            normalize(
                pointDir +
                viewDir);

        float pointSpec =
            pow(
                saturate(
                    dot(
                        normal,
                        pointHalf)),
                42.0);

        totalSpec +=
            pointColor *
            pointSpec *
            attenuation *
            pointIntensity *
            0.85;
    }

    // =========================================================
    // FAN LOGO
    // =========================================================

    if (MeshType > 50.5 && MeshType < 51.5)
    {
        float4 tex =
            BackplateTexture.Sample(
                TextureSampler,
                input.UV);

        float3 capColor =
            float3(
                0.055,
                0.058,
                0.065);

        float3 lighting =
            0.22 +
            totalLight *
            0.78;

        float3 finalColor =
            capColor *
            lighting;

        finalColor =
            lerp(
                finalColor,
                tex.rgb *
                (
                    0.45 +
                    totalLight *
                    0.55
                ),
                tex.a);

        finalColor +=
            totalSpec *
            0.75;

        return float4(
            saturate(finalColor),
            1.0);
    }

    // =========================================================
    // BACKPLATE
    // =========================================================

    if (MeshType > 20.5 && MeshType < 21.5)
    {
        float4 tex =
            BackplateTexture.Sample(
                TextureSampler,
                input.UV);

        float3 plateColor =
            float3(
                0.12,
                0.12,
                0.13);

        float3 base =
            lerp(
                plateColor,
                tex.rgb,
                tex.a);

        float3 lighting =
            0.32 +
            totalLight *
            0.68;

        float3 finalColor =
            base *
            lighting;

        finalColor +=
            totalSpec *
            0.65;

        float3 viewDirBackplate =
            normalize(
                float3(
                    0,
                    0,
                    -1));

        float fresnel =
            pow(
                1.0 -
                saturate(
                    dot(
                        normal,
                        viewDirBackplate)),
                3.0);

        finalColor +=
            fresnel *
            float3(
                0.18,
                0.18,
                0.20) *
            0.18;

        return float4(
            saturate(finalColor),
            1.0);
    }

    // =========================================================
    // PCB
    // =========================================================

    if (MeshType > 30.5 && MeshType < 31.5)
    {
        float4 tex =
            BackplateTexture.Sample(
                TextureSampler,
                input.UV);

        float3 pcbColor =
            tex.rgb *
            1.15;

        return float4(
            saturate(pcbColor),
            1.0);
    }

    // =========================================================
    // TEXTURED LIT MATERIAL
    // =========================================================

    if (MeshType > 40.5 && MeshType < 41.5)
    {
        float4 tex =
            BackplateTexture.Sample(
                TextureSampler,
                input.UV);

        float3 finalColor =
            tex.rgb *
            (
                0.18 +
                totalLight *
                0.82
            );

        finalColor +=
            totalSpec *
            0.7;

        return float4(
            saturate(finalColor),
            1.0);
    }

    // =========================================================
    // OFFSCREEN STRESS
    // =========================================================

    if (MeshType > 8.5)
    {
        float2 p =
            input.UV -
            0.5;

        float v =
            0.0;

        int iterations =
            (int)(
                180.0 +
                Intensity *
                Intensity *
                120.0);

        [loop]
        for (int i = 0; i < iterations; i++)
        {
            float fi =
                i *
                0.013;

            v +=
                sin(
                    p.x *
                    (40.0 + fi) +
                    Time *
                    2.0);

            v +=
                cos(
                    p.y *
                    (55.0 + fi) -
                    Time *
                    1.7);

            v +=
                sin(
                    (p.x + p.y) *
                    (70.0 + fi) +
                    Time);

            p =
                float2(
                    p.x * 0.998 -
                    p.y * 0.012,

                    p.x * 0.012 +
                    p.y * 0.998);
        }

        v =
            abs(
                v /
                iterations);

        return float4(
            v,
            v * 0.25,
            v * 0.1,
            1.0);
    }

    // =========================================================
    // RGB FAN RING
    // =========================================================

    if (MeshType > 6.5)
    {
        float hue =
            frac(
                Time * 0.15 +
                input.UV.x);

        float3 rgb =
            saturate(
                abs(
                    frac(
                        hue +
                        float3(
                            0.0,
                            0.666,
                            0.333))
                    * 6.0 -
                    3.0)
                - 1.0);

        rgb =
            rgb *
            rgb *
            (
                3.0 -
                2.0 *
                rgb
            );

        return float4(
            rgb,
            1.0);
    }

    // =========================================================
    // BACKGROUND
    // DEPTH + FOG + PURPLE/GREEN LIGHT
    // =========================================================

    if (MeshType > 3.5 && MeshType < 4.5)
        {
            float2 uv =
                float2(
                    1.0 - input.UV.x,
                    input.UV.y);

            float4 tex =
                BackgroundTexture.Sample(
                    TextureSampler,
                    uv);

        // -----------------------------------------------------
        // DARK BASE
        // -----------------------------------------------------

        tex.rgb *=
            0.80;

        float2 p =
            input.UV -
            float2(
                0.5,
                0.5);

        // -----------------------------------------------------
        // VIGNETTE
        // -----------------------------------------------------

        float vignette =
            saturate(
                1.0 -
                dot(
                    p,
                    p) *
                1.55);

        tex.rgb *=
            0.62 +
            vignette *
            0.38;

        // -----------------------------------------------------
        // DEPTH GLOW
        // -----------------------------------------------------

        float depthGlow =
            exp(
                -dot(
                    p,
                    p) *
                3.2);

        tex.rgb +=
            depthGlow *
            float3(
                0.018,
                0.022,
                0.028);

        // -----------------------------------------------------
        // FOG LAYER 1
        // -----------------------------------------------------

        float2 fogUv =
            p *
            4.0;

        fogUv.x +=
            Time *
            0.035;

        fogUv.y -=
            Time *
            0.018;

        float fogA =
            sin(
                fogUv.x *
                1.8 +
                sin(
                    fogUv.y *
                    1.4 +
                    Time *
                    0.17));

        float fogB =
            cos(
                fogUv.y *
                2.1 -
                cos(
                    fogUv.x *
                    1.6 -
                    Time *
                    0.13));

        float fogC =
            sin(
                (
                    fogUv.x +
                    fogUv.y
                ) *
                1.15 +
                Time *
                0.09);

        float fogD =
            cos(
                (
                    fogUv.x -
                    fogUv.y
                ) *
                0.85 -
                Time *
                0.07);

        float fog =
            (
                fogA +
                fogB +
                fogC +
                fogD
            ) *
            0.25;

        fog =
            fog *
            0.5 +
            0.5;

        fog =
            smoothstep(
                0.36,
                0.72,
                fog);

        float breakup =
            sin(
                p.x *
                13.0 +
                p.y *
                9.0 +
                Time *
                0.15)
            * 0.5 +
            0.5;

        fog *=
            0.65 +
            breakup *
            0.35;

        float fogMask =
            saturate(
                1.15 -
                dot(
                    p,
                    p) *
                1.1);

        fog *=
            fogMask;

        tex.rgb +=
            fog *
            float3(
                0.11,
                0.12,
                0.14) *
            0.42;

        // -----------------------------------------------------
        // PURPLE GLOW
        // -----------------------------------------------------

        float2 purplePos =
            p -
            float2(
                0.34,
                0.02);

        float purpleGlow =
            exp(
                -dot(
                    purplePos,
                    purplePos) *
                5.0);

        tex.rgb +=
            purpleGlow *
            float3(
                0.095,
                0.020,
                0.145);

        // -----------------------------------------------------
        // GREEN GLOW
        // -----------------------------------------------------

        float2 greenPos =
            p -
            float2(
                -0.34,
                -0.02);

        float greenGlow =
            exp(
                -dot(
                    greenPos,
                    greenPos) *
                5.0);

        tex.rgb +=
            greenGlow *
            float3(
                0.018,
                0.115,
                0.040);

        // -----------------------------------------------------
        // FOG LAYER 2
        // -----------------------------------------------------

        float2 fogUv2 =
            p *
            2.3;

        fogUv2.x -=
            Time *
            0.018;

        fogUv2.y +=
            Time *
            0.010;

        float fog2 =
            sin(
                fogUv2.x *
                2.4 +
                cos(
                    fogUv2.y *
                    1.7 +
                    Time *
                    0.10));

        fog2 =
            fog2 *
            0.5 +
            0.5;

        fog2 =
            smoothstep(
                0.52,
                0.82,
                fog2);

        fog2 *=
            fogMask;

        tex.rgb +=
            fog2 *
            float3(
                0.060,
                0.065,
                0.075) *
            0.22;

        return float4(
            saturate(tex.rgb),
            tex.a);
    }

    // =========================================================
    // SPECIAL MATERIAL
    // =========================================================

    if (MeshType > 2.5)
    {
        float3 materialViewDir =
            normalize(
                float3(
                    0,
                    0,
                    -1));

        float fresnel =
            pow(
                1.0 -
                saturate(
                    dot(
                        normal,
                        materialViewDir)),
                2.5);

        float3 light =
            0.18 +
            totalLight *
            0.82;

        float3 finalColor =
            baseColor *
            light;

        finalColor +=
            fresnel *
            float3(
                0.9,
                0.03,
                0.05) *
            0.28;

        return float4(
            saturate(finalColor),
            1.0);
    }

    // =========================================================
    // FAN BLADES
    // =========================================================

    if (MeshType > 0.5)
    {
        float bladeGlow =
            sin(
                input.UV.x *
                18.0 +
                Time *
                10.0)
            * 0.5 +
            0.5;

        baseColor *=
            0.45 +
            bladeGlow *
            0.25;

        return float4(
            saturate(baseColor),
            1.0);
    }

    // =========================================================
    // DEFAULT MATERIAL
    // =========================================================

    // Wewnętrzna powierzchnia obudowy
    if (input.UV.x > 2.0)
    {
        return float4(
            0.025,
            0.027,
            0.030,
            1.0);
    }

    float rim =
        pow(
            1.0 -
            saturate(
                dot(
                    normal,
                    viewDir)),
            2.2);

    float scan =
        sin(
            input.UV.y *
            65.0 +
            Time *
            3.0)
        * 0.5 +
        0.5;

    float3 light =
        0.18 +
        totalLight *
        0.82;

    float3 finalColor =
        baseColor *
        light;

    finalColor +=
        totalSpec *
        1.6;

    finalColor +=
        rim *
        float3(
            0.55,
            0.02,
            0.035) *
        0.18;

    finalColor +=
        scan *
        float3(
            0.08,
            0.01,
            0.015) *
        0.06;

    // Wewnętrzna strona obudowy
    if (!isFrontFace)
    {
        finalColor *= 0.22;
    }

    return float4(
        saturate(finalColor),
        1.0);
}";

            // Compile throws on HLSL errors. The catch rewraps any failure with a
            // shader-compilation prefix and keeps the original as the inner exception; Start then
            // shows that message.
            try
            {
                var vertexShaderBytecode =
                    Compiler.Compile(
                        vertexShaderSource,
                        "main",
                        null,
                        "vs_5_0");

                var pixelShaderBytecode =
                    Compiler.Compile(
                        pixelShaderSource,
                        "main",
                        null,
                        "ps_5_0");

                vertexShader =
                    device.CreateVertexShader(
                        vertexShaderBytecode.Span);

                pixelShader =
                    device.CreatePixelShader(
                        pixelShaderBytecode.Span);

                // Offsets 0, 12 and 24 match the Position, Normal and UV fields of Vertex3D, all
                // read from input slot 0.
                var layout = new[]
                {
                    new InputElementDescription(
                        "POSITION",
                        0,
                        Format.R32G32B32_Float,
                        0,
                        0),

                    new InputElementDescription(
                        "NORMAL",
                        0,
                        Format.R32G32B32_Float,
                        12,
                        0),

                    new InputElementDescription(
                        "TEXCOORD",
                        0,
                        Format.R32G32_Float,
                        24,
                        0)
                };

                inputLayout =
                    device.CreateInputLayout(
                        layout,
                        vertexShaderBytecode.Span);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "Shader compilation failed.\n\n" +
                    ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Draws one indexed mesh with whatever shaders, input layout, topology, textures and
        /// render targets are currently bound. It sets only the scene constant buffer and the
        /// vertex and index buffers, so callers must have the main pipeline state in place first.
        /// View and projection are rebuilt on every call: camera at (0,0,-5.5) looking at the
        /// origin, 45° vertical field of view (0.7853982 rad), aspect width/height, depth range 0.1
        /// to 100.
        /// </summary>
        private void DrawMesh(
            ID3D11Buffer vb,
            ID3D11Buffer ib,
            int indexCount,
            Matrix4x4 world,
            float time,
            Vector4 color,
            float meshType)
        {
            Matrix4x4 view = Matrix4x4.CreateLookAt(
                new Vector3(0, 0, -5.5f),
                new Vector3(0, 0, 0),
                Vector3.UnitY);

            Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfView(0.7853982f, width / (float)height, 0.1f, 100f);

            // System.Numerics uses row vectors, so world * view * projection applies world first.
            // The product is transposed because HLSL reads constant-buffer matrices as
            // column-major by default; the shader's mul(vector, matrix) then sees the same matrix.
            Matrix4x4 mvp = world * view * projection;

            mvp = Matrix4x4.Transpose(mvp);

            Matrix4x4 worldTransposed = Matrix4x4.Transpose(world);

            // Four point lights, two violet and two green, drift slowly with time, and their w
            // component is the intensity; for example, light 1's x swings 2.30 ± 0.15. The
            // directional lights are zeroed and LightCount is 0, so the shader's directional loop
            // exits on its first check.
            var data = new SceneBufferData
            {
                WorldViewProjection = mvp,
                World = worldTransposed,

                // Lewy fan – fiolet (orbitalny ruch)
                PointLightData1 = new Vector4(
                    2.30f + (float)Math.Sin(time * 0.45f) * 0.15f,
                    0.45f + (float)Math.Cos(time * 0.32f) * 0.05f,
                    -2.30f,
                    0.85f),

                PointLightColor1 = new Vector4(
                    0.58f,
                    0.12f,
                    1.00f,
                    1.0f),

                // Środkowy fan – fiolet (górny)
                PointLightData2 = new Vector4(
                    0.00f + (float)Math.Sin(time * 0.20f) * 0.20f,
                    2.65f + (float)Math.Cos(time * 0.16f) * 0.08f,
                    -1.30f,
                    1.35f),

                PointLightColor2 = new Vector4(
                    0.72f,
                    0.18f,
                    1.00f,
                    1.0f),

                // Prawy fan – zielony (orbitalny ruch)
                PointLightData3 = new Vector4(
                    -2.30f + (float)Math.Cos(time * 0.38f) * 0.15f,
                    0.45f + (float)Math.Sin(time * 0.41f) * 0.05f,
                    -2.10f,
                    1.15f),

                PointLightColor3 = new Vector4(
                    0.08f,
                    1.00f,
                    0.22f,
                    1.0f),

                // Środkowy fan – zielony (dolny)
                // Tworzy kolejny obszar oświetlenia pomiędzy fanami
                PointLightData4 = new Vector4(
                    0.00f + (float)Math.Cos(time * 0.18f) * 0.22f,
                    -2.45f + (float)Math.Sin(time * 0.21f) * 0.08f,
                    -1.20f,
                    1.3f),

                PointLightColor4 = new Vector4(
                    0.06f,
                    1.00f,
                    0.18f,
                    1.0f),

                PointLightSettings =
                    new Vector4(
                        4.0f,
                        0.0f,
                        0.0f,
                        0.0f),

                // Brak światła kierunkowego
                LightDirection1 = Vector4.Zero,
                LightDirection2 = Vector4.Zero,
                LightDirection3 = Vector4.Zero,
                LightDirection4 = Vector4.Zero,
                LightDirection5 = Vector4.Zero,

                LightColor1 = Vector4.Zero,
                LightColor2 = Vector4.Zero,
                LightColor3 = Vector4.Zero,
                LightColor4 = Vector4.Zero,
                LightColor5 = Vector4.Zero,

                LightCount = 0,
                Color = color,
                Time = time,
                Intensity = GetIntensityValue(),
                MeshType = meshType
            };

            // Copies the struct into the Default-usage buffer ahead of the draw. The same buffer
            // serves every draw, and each call's data is in place for its own DrawIndexed.
            context.UpdateSubresource(
                data,
                sceneConstantBuffer);

            context.VSSetConstantBuffer(
                0,
                sceneConstantBuffer);

            context.PSSetConstantBuffer(
                0,
                sceneConstantBuffer);

            // The stride is 32 bytes, from Marshal.SizeOf<Vertex3D>. Indices are 32-bit because
            // the body mesh holds over 2 million vertices, far more than the 65,535 a 16-bit index
            // can address.
            context.IASetVertexBuffer(
                0,
                vb,
                (uint)Marshal.SizeOf<Vertex3D>());

            context.IASetIndexBuffer(
                ib,
                Format.R32_UInt,
                0);

            context.DrawIndexed(
                (uint)indexCount,
                0,
                0);
        }

        /// <summary>
        /// Returns the indexed light's direction as a vector with w 0. It returns a zero vector
        /// when the array is null or the index is out of range, so all five slots can be filled
        /// from a shorter array.
        /// </summary>
        private Vector4 GetLightDirection(
            GpuStressLight[]? lights,
            int index)
        {
            if (lights is null ||
                index < 0 ||
                index >= lights.Length)
            {
                return Vector4.Zero;
            }

            Vector3 direction =
                lights[index].Direction;

            return new Vector4(
                direction.X,
                direction.Y,
                direction.Z,
                0.0f);
        }

        /// <summary>
        /// Follows the same bounds rule as GetLightDirection and returns the stored colour
        /// unchanged.
        /// </summary>
        private Vector4 GetLightColor(
            GpuStressLight[]? lights,
            int index)
        {
            if (lights is null ||
                index < 0 ||
                index >= lights.Length)
            {
                return Vector4.Zero;
            }

            return lights[index].Color;
        }
        
        /// <summary>
        /// Sized from SmokeBufferData: a 64-byte matrix, then Time and a three-float pad that
        /// together fill one 16-byte register, 80 bytes in all, a multiple of 16.
        /// </summary>
        private void CreateSmokeBuffer()
        {
            var description = new BufferDescription
            {
                ByteWidth = (uint)Marshal.SizeOf<SmokeBufferData>(),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ConstantBuffer,
                CPUAccessFlags = CpuAccessFlags.None
            };

            smokeConstantBuffer = device.CreateBuffer(description);
        }

        /// <summary>
        /// Colour blends as src*alpha + dst*(1 - alpha). The alpha channel uses One for the source,
        /// so the written alpha builds toward 1. Depth is tested with LessEqual against what is
        /// already drawn but never written, so overlapping puffs do not cut each other out,
        /// whatever order they are drawn in.
        /// </summary>
        private void CreateSmokeStates()
        {
            var blendDescription = new BlendDescription
            {
                AlphaToCoverageEnable = false,
                IndependentBlendEnable = false
            };

            blendDescription.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,

                SourceBlend = Blend.SourceAlpha,
                DestinationBlend = Blend.InverseSourceAlpha,
                BlendOperation = BlendOperation.Add,

                SourceBlendAlpha = Blend.One,
                DestinationBlendAlpha = Blend.InverseSourceAlpha,
                BlendOperationAlpha = BlendOperation.Add,

                RenderTargetWriteMask = ColorWriteEnable.All
            };

            smokeBlendState =
                device.CreateBlendState(blendDescription);

            smokeDepthState =
                device.CreateDepthStencilState(
                    new DepthStencilDescription
                    {
                        DepthEnable = true,
                        DepthWriteMask = DepthWriteMask.Zero,
                        DepthFunc = ComparisonFunction.LessEqual
                    });
        }

        /// <summary>
        /// Places 100 billboards using a Random with a fixed seed, so the layout is identical every
        /// run. Ranges: x -5.8 to 5.8, base y -2.55 to -2.10, z 1.75 to 2.40 (between the card and
        /// the background at 2.8), size 0.9 to 1.95, speed 0.07 to 0.145 cycles per second, phase 0
        /// to 100, and base alpha 0.22 to 0.38.
        /// </summary>
        private void CreateSmokeMesh()
        {
            List<SmokeVertex> vertices = new();
            List<uint> indices = new();

            Random random =
                new Random(2026);

            const int puffCount = 100;

            for (int i = 0; i < puffCount; i++)
            {
                float x =
                    -5.8f +
                    (float)random.NextDouble() * 11.6f;

                float puffCenterY =
                    -2.55f +
                    (float)random.NextDouble() * 0.45f;

                float z =
                    1.75f +
                    (float)random.NextDouble() * 0.65f;

                float size =
                    0.9f +
                    (float)random.NextDouble() * 1.05f;

                float speed =
                    0.07f +
                    (float)random.NextDouble() * 0.075f;

                float phase =
                    (float)random.NextDouble() * 100.0f;

                float alpha =
                    0.22f +
                    (float)random.NextDouble() * 0.16f;

                AddSmokeBillboard(
                    vertices,
                    indices,
                    new Vector3(x, puffCenterY, z),
                    size,
                    speed,
                    phase,
                    alpha
                );
            }

            smokeIndexCount = indices.Count;

            smokeVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer
                );

            smokeIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer
                );
        }

        /// <summary>
        /// Builds one quad of side size around center, lying in the XY plane, so it faces the
        /// camera, which looks along +Z. All four corners carry the same Data vector, so the
        /// shaders move the puff as one unit. Triangle order matches AddCustomQuad: (0,2,1) and
        /// (0,3,2).
        /// </summary>
        private void AddSmokeBillboard(List<SmokeVertex> vertices, List<uint> indices, Vector3 center, float size, float speed, float phase, float alpha)
        {
            uint baseIndex = (uint)vertices.Count;

            float half = size * 0.5f;

            Vector4 data = new Vector4(
                speed,
                phase,
                alpha,
                size);

            vertices.Add(new SmokeVertex(
                center + new Vector3(-half, half, 0),
                new Vector2(0, 0),
                data));

            vertices.Add(new SmokeVertex(
                center + new Vector3(half, half, 0),
                new Vector2(1, 0),
                data));

            vertices.Add(new SmokeVertex(
                center + new Vector3(half, -half, 0),
                new Vector2(1, 1),
                data));

            vertices.Add(new SmokeVertex(
                center + new Vector3(-half, -half, 0),
                new Vector2(0, 1),
                data));

            indices.Add(baseIndex);
            indices.Add(baseIndex + 2);
            indices.Add(baseIndex + 1);

            indices.Add(baseIndex);
            indices.Add(baseIndex + 3);
            indices.Add(baseIndex + 2);
        }

        /// <summary>
        /// Compiles the smoke shader pair and builds its input layout. Unlike LoadShaders, it lets
        /// compile errors propagate to Start without wrapping them.
        /// </summary>
        private void LoadSmokeShaders()
        {
            // Each puff's life is frac(Time*speed + phase), a sawtooth from 0 to 1. The puff rises
            // life*3.3 units and then snaps back to its base. With speed 0.1 a puff cycles every
            // 10 s, rising from about y -2.3 to +1.0. Sideways sway is the sum of two sines whose
            // amplitude grows with life, so puffs wander more as they rise.
            string vs = @"
cbuffer SmokeBuffer : register(b0)
{
    matrix ViewProjection;
    float Time;
    float3 Padding;
};

struct VS_INPUT
{
    float3 Position : POSITION;
    float2 UV : TEXCOORD0;
    float4 Data : TEXCOORD1;
};

struct VS_OUTPUT
{
    float4 Position : SV_POSITION;
    float2 UV : TEXCOORD0;
    float4 Data : TEXCOORD1;
};

VS_OUTPUT main(VS_INPUT input)
{
    VS_OUTPUT output;

    float speed = input.Data.x;
    float phase = input.Data.y;

    float life = frac(Time * speed + phase);
    float rise = life * 3.30;

    float sway =
        sin(Time * 0.58 + phase * 1.31) *
        (0.10 + life * 0.28)
        +
        sin(Time * 0.31 + phase * 2.17 + life * 8.0) * 0.09;

    float3 pos = input.Position;
    pos.y += rise;
    pos.x += sway;

    output.Position = mul(float4(pos, 1.0), ViewProjection);
    output.UV = input.UV;
    output.Data = input.Data;

    return output;
}";

            // Alpha is a soft circle (full inside UV radius 0.08, zero beyond 0.52), multiplied by
            // fBm-based holes, the vertex's base alpha, and a lifetime fade. The fade ramps in
            // over life 0.02 to 0.22 and out over 0.72 to 1.0, so the snap back to the base
            // happens at zero alpha. An 18 by 18 grid adds sparse bright dust specks in cells
            // whose hashed value exceeds 0.85.
            string ps = @"
cbuffer SmokeBuffer : register(b0)
{
    matrix ViewProjection;
    float Time;
    float3 Padding;
};

struct PS_INPUT
{
    float4 Position : SV_POSITION;
    float2 UV : TEXCOORD0;
    float4 Data : TEXCOORD1;
};

float Hash(float2 p)
{
    return frac(sin(dot(p, float2(127.1, 311.7))) * 43758.5453);
}

float Noise(float2 p)
{
    float2 i = floor(p);
    float2 f = frac(p);

    float a = Hash(i);
    float b = Hash(i + float2(1.0, 0.0));
    float c = Hash(i + float2(0.0, 1.0));
    float d = Hash(i + float2(1.0, 1.0));

    float2 u = f * f * (3.0 - 2.0 * f);

    return lerp(
        lerp(a, b, u.x),
        lerp(c, d, u.x),
        u.y);
}

float Fbm(float2 p)
{
    float v = 0.0;
    float a = 0.5;

    [unroll]
    for (int i = 0; i < 5; i++)
    {
        v += Noise(p) * a;
        p *= 2.03;
        a *= 0.5;
    }

    return v;
}

float4 main(PS_INPUT input) : SV_TARGET
{
    float2 uv = input.UV;
    float2 p = uv - 0.5;

    float r = length(p);

    float soft = smoothstep(0.52, 0.08, r);

    float phase = input.Data.y;
    float baseAlpha = input.Data.z;

    float life = frac(Time * input.Data.x + input.Data.y);
    float fade = smoothstep(0.02, 0.22, life) * smoothstep(1.0, 0.72, life);

    float n =
        saturate(
            Fbm(uv * 3.15 + float2(Time * 0.055, -Time * 0.11 + phase)) * 0.68 +
            Fbm(uv * 5.60 + float2(-Time * 0.035 + phase * 0.17, -Time * 0.16)) * 0.32);

    float holes =
        smoothstep(0.27, 0.76, n);

    float alpha =
        soft *
        holes *
        baseAlpha *
        fade *
        1.35;

    float3 smokeColor =
    lerp(
        float3(0.56, 0.57, 0.59),
        float3(0.94, 0.95, 0.96),
        n);

    // drobny pył w powietrzu
    float2 dustGrid = uv * 18.0;
    float2 dustCell = floor(dustGrid);
    float2 dustUv = frac(dustGrid);

    float dustRnd =
        Hash(dustCell + phase);

    float dustActive =
        step(0.85, dustRnd);

    float2 dustPos =
        float2(
            Hash(dustCell + 13.1),
            Hash(dustCell + 71.7));

    float dustDist =
        length(dustUv - dustPos);

    float dust =
        smoothstep(0.12, 0.0, dustDist) *
        dustActive;

    float dustTwinkle =
        sin(Time * 1.8 + dustRnd * 20.0) * 0.5 + 0.5;

    float3 dustColor =
        float3(1,1,1) * dust;

    smokeColor += dustColor;
    alpha += dust * 0.35;

    return float4(smokeColor, alpha);
}";

            var vsCode =
                Compiler.Compile(
                    vs,
                    "main",
                    null,
                    "vs_5_0");

            var psCode =
                Compiler.Compile(
                    ps,
                    "main",
                    null,
                    "ps_5_0");

            smokeVertexShader =
                device.CreateVertexShader(
                    vsCode.Span);

            smokePixelShader =
                device.CreatePixelShader(
                    psCode.Span);

            // Offsets 0, 12 and 20 match SmokeVertex. The four-float Data goes to TEXCOORD index
            // 1, so it does not clash with the UV at index 0.
            var layout = new[]
            {
                new InputElementDescription(
                    "POSITION",
                    0,
                    Format.R32G32B32_Float,
                    0,
                    0),

                new InputElementDescription(
                    "TEXCOORD",
                    0,
                    Format.R32G32_Float,
                    12,
                    0),

                new InputElementDescription(
                    "TEXCOORD",
                    1,
                    Format.R32G32B32A32_Float,
                    20,
                    0)
            };

            smokeInputLayout =
                device.CreateInputLayout(
                    layout,
                    vsCode.Span);
        }

        /// <summary>
        /// Switches the whole pipeline to the smoke shaders, layout, buffers, blend state and depth
        /// state, and draws all 100 puffs in one call. It then restores blending off, the enabled
        /// depth state, and the main input layout and shaders. The b0 constant buffer is left
        /// pointing at the smoke buffer, and DrawMesh rebinds the scene buffer on every call.
        /// </summary>
        private void DrawSmoke(float time)
        {
            Matrix4x4 view =
                Matrix4x4.CreateLookAt(
                    new Vector3(0, 0, -5.5f),
                    new Vector3(0, 0, 0),
                    Vector3.UnitY);

            Matrix4x4 projection =
                Matrix4x4.CreatePerspectiveFieldOfView(
                    0.7853982f,
                    width / (float)height,
                    0.1f,
                    100f);

            // No world matrix is needed: puff positions are already in world space, so only view *
            // projection is used, transposed for HLSL as in DrawMesh.
            Matrix4x4 viewProjection =
                Matrix4x4.Transpose(
                    view * projection);

            var data = new SmokeBufferData
            {
                ViewProjection = viewProjection,
                Time = time,
                Padding = Vector3.Zero
            };

            context.UpdateSubresource(
                data,
                smokeConstantBuffer);

            context.IASetPrimitiveTopology(
                PrimitiveTopology.TriangleList);

            context.IASetInputLayout(
                smokeInputLayout);

            context.VSSetShader(
                smokeVertexShader);

            context.PSSetShader(
                smokePixelShader);

            context.VSSetConstantBuffer(
                0,
                smokeConstantBuffer);

            context.PSSetConstantBuffer(
                0,
                smokeConstantBuffer);

            context.IASetVertexBuffer(
                0,
                smokeVertexBuffer,
                (uint)Marshal.SizeOf<SmokeVertex>());

            context.IASetIndexBuffer(
                smokeIndexBuffer,
                Format.R32_UInt,
                0);

            context.OMSetBlendState(
                smokeBlendState);

            context.OMSetDepthStencilState(
                smokeDepthState,
                0);

            context.DrawIndexed(
                (uint)smokeIndexCount,
                0,
                0);

            // Passing null returns to the default blend state, which writes colour opaquely.
            context.OMSetBlendState(
                null);

            context.OMSetDepthStencilState(
                depthEnabledState,
                0);

            context.IASetInputLayout(
                inputLayout);

            context.VSSetShader(
                vertexShader);

            context.PSSetShader(
                pixelShader);
        }
        
        /// <summary>
        /// Builds the mounting bracket as a plate at x 2.40, 0.02 thick, with its top edge at y
        /// 0.95, its bottom at y -1.07, and 0.48 deep (z ±0.24). Both bottom corners are chamfered
        /// by 0.08 in y and in z. The twelve named points are the plate's two x faces at each
        /// corner. A small box along the top edge is added as the PCIe wall.
        /// </summary>
        private void CreateBracketMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            float plateX = 2.40f;

            float centerY = -0.12f;
            float plateThickness = 0.02f;

            float plateWidth = 2.14f;

            float plateDepth = 0.48f;

            float halfThickness = plateThickness / 2f;
            float halfWidth = plateWidth / 2f;
            float halfDepth = plateDepth / 2f;

            float slantAmount = 0.08f;

            Vector3 p000 =
                new Vector3(
                    plateX - halfThickness,
                    centerY + halfWidth,
                    -halfDepth);

            Vector3 p100 =
                new Vector3(
                    plateX + halfThickness,
                    centerY + halfWidth,
                    -halfDepth);

            Vector3 p010 =
                new Vector3(
                    plateX - halfThickness,
                    -halfWidth + slantAmount,
                    -halfDepth);

            Vector3 p110 =
                new Vector3(
                    plateX + halfThickness,
                    -halfWidth + slantAmount,
                    -halfDepth);

            Vector3 p001 =
                new Vector3(
                    plateX - halfThickness,
                    -halfWidth,
                    -halfDepth + slantAmount);

            Vector3 p101 =
                new Vector3(
                    plateX + halfThickness,
                    -halfWidth,
                    -halfDepth + slantAmount);

            Vector3 p011 =
                new Vector3(
                    plateX - halfThickness,
                    centerY + halfWidth,
                    halfDepth);

            Vector3 p111 =
                new Vector3(
                    plateX + halfThickness,
                    centerY + halfWidth,
                    halfDepth);

            Vector3 p010Back =
                new Vector3(
                    plateX - halfThickness,
                    -halfWidth + slantAmount,
                    halfDepth);

            Vector3 p110Back =
                new Vector3(
                    plateX + halfThickness,
                    -halfWidth + slantAmount,
                    halfDepth);

            Vector3 p001Back =
                new Vector3(
                    plateX - halfThickness,
                    -halfWidth,
                    halfDepth - slantAmount);

            Vector3 p101Back =
                new Vector3(
                    plateX + halfThickness,
                    -halfWidth,
                    halfDepth - slantAmount);

            // Front face
            AddCustomQuad(
                vertices, indices,
                p000, p100, p110, p010);

            // Rear face
            AddCustomQuad(
                vertices, indices,
                p111, p011, p010Back, p110Back);

            // Top face
            AddCustomQuad(
                vertices, indices,
                p000, p011, p111, p100);

            // Bottom face
            AddCustomQuad(
                vertices, indices,
                p001, p101, p101Back, p001Back);

            // Front slanted edge
            AddCustomQuad(
                vertices, indices,
                p010, p110, p101, p001);

            // Rear slanted edge
            AddCustomQuad(
                vertices, indices,
                p001Back, p101Back, p110Back, p010Back);

            // Inner side
            AddCustomQuad(
                vertices, indices,
                p011, p000, p010, p010Back);

            // Inner side, bottom strip
            AddCustomQuad(
                vertices, indices,
                p010Back, p010, p001, p001Back);

            // Outer side
            AddCustomQuad(
                vertices, indices,
                p100, p111, p110Back, p110);

            // Outer side, bottom strip
            AddCustomQuad(
                vertices, indices,
                p101Back, p101, p110, p110Back);

            // Small PCIe wall
            float wallThickness = 0.12f;
            float wallHeight = 0.02f;

            // Box centre x = 2.41 + 0.12/3.2 = 2.4475 and y = 0.95 + 0.01 = 0.96, so it rests on
            // the top edge and straddles the plate's outer face. Its size is 0.12 × 0.02 × 0.48.
            AddBox(
                vertices,
                indices,
                new Vector3(
                    plateX + halfThickness + wallThickness / 3.2f,
                    centerY + halfWidth + wallHeight / 2f,
                    0f),
                new Vector3(
                    wallThickness,
                    wallHeight,
                    plateDepth));

            bracketIndexCount = indices.Count;

            bracketVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            bracketIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Draws one frame. It does the timing and FPS bookkeeping and the time-limit check, then
        /// draws in a fixed order: background (MeshType 4), smoke, body, textured backplate and
        /// PCB, plain parts, bracket pieces, fan ring, bezel, hub, logo caps and three spinning
        /// rotors. The offscreen stress passes and an unsynchronised Present follow. Slot 0 is
        /// rebound between groups, so a part must be drawn after the binding its MeshType samples.
        /// </summary>
        private void RenderFrame()
        {
            // Counted before the time-limit check, so the frame that ends the run is included in
            // TotalFrames even though it draws nothing.
            totalFrames++;
            double currentTime = stopwatch.Elapsed.TotalSeconds;

            // This Stop call runs on the render thread: it clears running, skips joining itself
            // and raises TestFinished. RenderLoop then exits at its next check.
            if (durationSeconds > 0 &&
                currentTime >= durationSeconds)
            {
                Stop(false);
                return;
            }

            double frameTime =
                currentTime - lastFrameTime;

            lastFrameTime = currentTime;

            // Instantaneous FPS comes from the gap since the previous frame; a 4 ms gap gives 250
            // FPS. A zero gap yields 0 instead of infinity.
            double currentFps =
                frameTime > 0
                    ? 1.0 / frameTime
                    : 0.0;

            // Frames before benchmarkStartTime (1 s) are excluded from benchmarkFrames and
            // benchmarkMaxFps, and so from the peak that Stop reports.
            if (currentTime >= benchmarkStartTime)
            {
                benchmarkFrames++;

                if (currentFps > benchmarkMaxFps)
                {
                    benchmarkMaxFps = currentFps;
                }
            }

            if (currentFps > maxFps)
                maxFps = currentFps;

            FpsUpdated?.Invoke(
                currentFps,
                stopwatch.Elapsed
            );

            // Elapsed seconds double as the animation clock. The card turns about Y at 0.25 rad/s,
            // so one full turn takes about 25 s. Before that it is tilted by a fixed -0.25 rad
            // about X and shifted by (0, 0.25, 0.45).
            float rotation = (float)currentTime;

            Matrix4x4 body =
                Matrix4x4.CreateRotationY(rotation * 0.25f) *
                Matrix4x4.CreateRotationX(-0.25f) *
                Matrix4x4.CreateTranslation(
                    0,
                    0.25f,
                    0.45f
                );

            context.OMSetRenderTargets(
                renderTargetView,
                depthStencilView);

            // Clears to near-black; the background quad then covers the colour wherever it is
            // visible.
            context.ClearRenderTargetView(
                renderTargetView,
                new Color4(0.01f, 0.01f, 0.012f, 1.0f));

            context.ClearDepthStencilView(
                depthStencilView,
                DepthStencilClearFlags.Depth,
                1.0f,
                0);
            

            context.VSSetShader(vertexShader);
            context.PSSetShader(pixelShader);

            context.IASetPrimitiveTopology(
                PrimitiveTopology.TriangleList);

            context.IASetInputLayout(inputLayout);
            context.OMSetDepthStencilState(depthEnabledState, 0);
           
            // The background texture goes to slot 1, which only the MeshType 4 branch samples. The
            // sampler at s0 serves every textured branch.
            context.PSSetShaderResource(
                1,
                backgroundTextureView);

            context.PSSetSampler(
                0,
                textureSampler);

            // Drawn with the identity world matrix, so it stays still while the card rotates. It
            // writes depth at z 2.8, behind every other mesh.
            DrawMesh(
                backgroundFxVertexBuffer,
                backgroundFxIndexBuffer,
                backgroundFxIndexCount,
                Matrix4x4.Identity,
                rotation,
                new Vector4(1f, 1f, 1f, 1f),
                4.0f);

            context.OMSetDepthStencilState(
                depthEnabledState,
                0);        
    
                  
            // Smoke comes after the background, so its blend mixes onto it, and before the card;
            // the card's opaque parts then overwrite smoke wherever they are nearer.
            DrawSmoke(rotation);

            DrawMesh(
                bodyVertexBuffer,
                bodyIndexBuffer,
                bodyIndexCount,
                body,
                rotation,
                new Vector4(0.36f, 0.36f, 0.38f, 1f),
                0.0f);
                      
            // Puts the backplate texture into slot 0 for MeshType 21. That branch ignores the
            // colour argument and takes its base from the texture over a fixed plate colour.
            context.PSSetShaderResource(
                0,
                backplateTextureView);

            context.PSSetSampler(
                0,
                textureSampler);

            DrawMesh(backplateVertexBuffer, backplateIndexBuffer, backplateIndexCount, body, rotation, new Vector4(0.22f, 0.22f, 0.22f, .22f), 21.0f);

            // The PCB texture replaces slot 0. MeshType 31 outputs the texture brightened by 1.15
            // with no lighting, and the MeshType 0 parts drawn next do not sample any texture.
            context.PSSetShaderResource(
                0,
                pcbTextureView);

            context.PSSetSampler(
                0,
                textureSampler);

            DrawMesh(pcbVertexBuffer, pcbIndexBuffer, pcbIndexCount, body, rotation, new Vector4(0.025f, 0.120f, 0.075f, 1f), 31f);
            DrawMesh(pcieConnectorVertexBuffer, pcieConnectorIndexBuffer, pcieConnectorIndexCount, body, rotation, new Vector4(0.88f, 0.66f, 0.2f, 1f), 0);
            DrawMesh(radiatorVertexBuffer, radiatorIndexBuffer, radiatorIndexCount, body, rotation, new Vector4(0.36f, 0.37f, 0.38f, 1f), 0);
            DrawMesh(radiatorFinVertexBuffer, radiatorFinIndexBuffer, radiatorFinIndexCount, body, rotation, new Vector4(0.50f, 0.51f, 0.52f, 1f), 0);
            DrawMesh(screwVertexBuffer, screwIndexBuffer, screwIndexCount, body, rotation, new Vector4(0.08f, 0.08f, 0.09f, 1f), 0);

            context.PSSetShaderResource(
                0,
                null);
            
            DrawMesh(
                bracketVertexBuffer,
                bracketIndexBuffer,
                bracketIndexCount,
                body,
                rotation,
                new Vector4(0.62f, 0.62f, 0.64f, 1f),
                0);

            // MeshType 3 is the special branch: the near-black base colour is lit and a red
            // Fresnel rim is added toward grazing angles.
            DrawMesh(
                bracketDetailVertexBuffer,
                bracketDetailIndexBuffer,
                bracketDetailIndexCount,
                body,
                rotation,
                new Vector4(0.005f, 0.005f, 0.006f, 1f),
                3f);

            DrawMesh(
                bracketHoneycombVertexBuffer,
                bracketHoneycombIndexBuffer,
                bracketHoneycombIndexCount,
                body,
                rotation,
                new Vector4(0.005f, 0.005f, 0.006f, 1f),
                3f);

            // MeshType 7 selects the RGB ring branch, which ignores the white colour argument.
            DrawMesh(
                fanRingVertexBuffer,
                fanRingIndexBuffer,
                fanRingIndexCount,
                body,
                rotation,
                new Vector4(1f, 1f, 1f, 1f),
                7.0f);

            DrawMesh(
                fanBezelVertexBuffer,
                fanBezelIndexBuffer,
                fanBezelIndexCount,
                body,
                rotation,
                new Vector4(0.08f, 0.08f, 0.09f, 1f),
                0.0f);

            DrawMesh(
                fanHubVertexBuffer,
                fanHubIndexBuffer,
                fanHubIndexCount,
                body,
                rotation,
                new Vector4(0.035f, 0.035f, 0.04f, 1f),
                0);

            // Puts the fan logo texture into slot 0 for the MeshType 51 caps. The cap base, drawn
            // first with MeshType 0, does not sample it.
            context.PSSetShaderResource(
                0,
                fanLogoTextureView);

            context.PSSetSampler(
                0,
                textureSampler);


            DrawMesh(
                fanCapBaseVertexBuffer,
                fanCapBaseIndexBuffer,
                fanCapBaseIndexCount,
                body,
                rotation,
                new Vector4(0.06f, 0.06f, 0.07f, 1f),
                0.0f);

            DrawMesh(
                fanCapVertexBuffer,
                fanCapIndexBuffer,
                fanCapIndexCount,
                body,
                rotation,
                new Vector4(.12f, .12f, .13f, 1f),
                51f);

            context.PSSetShaderResource(0,null);

            // Blades spin at 8 rad/s, about 1.27 turns per second. All three stay in phase because
            // they share the same angle.
            float spinSpeed = 8.0f;

            Vector3[] fanCenters =
            {
                new Vector3(-1.45f, 0f, -0.205f),
                new Vector3(0.00f, 0f, -0.205f),
                new Vector3(1.45f, 0f, -0.205f)
            };

            foreach (Vector3 center in fanCenters)
            {
                // In row-vector order: spin about Z at the origin, move to the fan centre at z
                // -0.205, then apply the card's body transform, so the rotors follow the card.
                Matrix4x4 fan =
                    Matrix4x4.CreateRotationZ(
                        rotation * spinSpeed) *
                    Matrix4x4.CreateTranslation(center) *
                    body;

                DrawMesh(
                    fanBladeVertexBuffer,
                    fanBladeIndexBuffer,
                    fanBladeIndexCount,
                    fan,
                    rotation,
                    new Vector4(.035f, .035f, .04f, 1),
                    1.0f );
            }

            context.OMSetDepthStencilState(
                depthEnabledState,
                0);

            // The offscreen passes run after the visible scene and before Present, so their GPU
            // work falls inside the frame time measured between RenderFrame calls.
            RunOffscreenStressPasses(rotation);
            // A sync interval of 0 presents without waiting for the vertical blank, so the frame
            // rate is limited by the GPU and CPU work, not by the display refresh.
            swapChain.Present(0, PresentFlags.None);
        }
        
        /// <summary>
        /// Places twelve octagonal screw heads of radius 0.034 and height 0.02. Each sits on the
        /// plate at z 0.27, starting at 0.271 and standing out to 0.291 on the side away from the
        /// front.
        /// </summary>
        private void CreateScrewMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            float frontPlateZ = 0.271f;

            Vector3[] screwPositions =
            {
                new Vector3(-2.31f, 0.86f, frontPlateZ),
                new Vector3(-0.85f, 0.86f, frontPlateZ),
                new Vector3(0.23f, 0.86f, frontPlateZ),
                new Vector3(2.32f, 0.86f, frontPlateZ),

                new Vector3(
                    0.080f,
                    0.51f,
                    frontPlateZ),

                new Vector3(2.32f, 0.44f, frontPlateZ),

                new Vector3(-2.31f, -0.86f, frontPlateZ),
                new Vector3(-0.85f, -0.86f, frontPlateZ),
                new Vector3(0.09f, -0.86f, frontPlateZ),
                new Vector3(2.32f, -0.86f, frontPlateZ),

                new Vector3(
                    1.36f,
                    -0.86f,
                    frontPlateZ),

                new Vector3(
                    -2.31f,
                    -0.0f,
                    frontPlateZ)
            };

            foreach (var position in screwPositions)
            {
                AddOctScrewHead(
                    vertices,
                    indices,
                    position,
                    0.034f,
                    0.020f
                );
            }

            screwIndexCount = indices.Count;

            screwVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            screwIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Redirects output to the offscreen stress target with no depth view and depth testing
        /// off. It draws the background quad GetStressPasses times with MeshType 9, the stress
        /// branch, then restores the swap-chain target and the enabled depth state. Each pass adds
        /// 0.013 s per pass index to the time, so the passes compute different values. It returns
        /// without touching any state if the stress view is null.
        /// </summary>
        private void RunOffscreenStressPasses(float time)
        {
            if (stressRenderTargetView is null)
                return;

            context.OMSetRenderTargets(
                stressRenderTargetView,
                null);

            context.OMSetDepthStencilState(
                depthDisabledState,
                0);

            // On Extreme, 14 passes each loop 9,900 times per covered pixel (see
            // GetIntensityValue), about 138,600 iterations of three trigonometric terms per pixel
            // per frame. Low is 3 × 300 = 900.
            int passes = GetStressPasses();

            for (int i = 0; i < passes; i++)
            {
                Matrix4x4 world =
                    Matrix4x4.Identity;

                DrawMesh(
                    backgroundFxVertexBuffer,
                    backgroundFxIndexBuffer,
                    backgroundFxIndexCount,
                    world,
                    time + i * 0.013f,
                    new Vector4(1, 0.08f, 0.03f, 1),
                    9
                );
            }

            context.OMSetRenderTargets(
                renderTargetView,
                depthStencilView);

            context.OMSetDepthStencilState(
                depthEnabledState,
                0);
        }

        /// <summary>
        /// Builds a closed octagonal prism: top and bottom centre vertices plus eight top-rim and
        /// eight bottom-rim vertices, with no duplicated seam, so indices wrap with (i + 1) % 8.
        /// The top is at center.z + height facing +Z, and the bottom is at center.z facing -Z. The
        /// side quads reuse the rim vertices and so carry the cap normals. Each head has 18
        /// vertices and 96 indices.
        /// </summary>
        private void AddOctScrewHead(
    List<Vertex3D> vertices,
    List<uint> indices,
    Vector3 center,
    float radius,
    float height)
        {
            int segments = 8;

            uint topCenter = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                center + new Vector3(0f, 0f, height),
                new Vector3(0, 0, 1),
                new Vector2(0.5f, 0.5f)));

            uint bottomCenter = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                center,
                new Vector3(0, 0, -1),
                new Vector2(0.5f, 0.5f)));

            uint topStart = (uint)vertices.Count;

            for (int i = 0; i < segments; i++)
            {
                float angle =
                    (float)((i / (double)segments) * Math.PI * 2.0);

                float x = (float)Math.Cos(angle) * radius;
                float y = (float)Math.Sin(angle) * radius;

                vertices.Add(new Vertex3D(
                    center + new Vector3(x, y, height),
                    new Vector3(0, 0, 1),
                    new Vector2(
                        0.5f + (float)Math.Cos(angle) * 0.5f,
                        0.5f + (float)Math.Sin(angle) * 0.5f)));
            }

            uint bottomStart = (uint)vertices.Count;

            for (int i = 0; i < segments; i++)
            {
                float angle =
                    (float)((i / (double)segments) * Math.PI * 2.0);

                float x = (float)Math.Cos(angle) * radius;
                float y = (float)Math.Sin(angle) * radius;

                vertices.Add(new Vertex3D(
                    center + new Vector3(x, y, 0f),
                    new Vector3(0, 0, -1),
                    new Vector2(0, 0)));
            }

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;

                indices.Add(topCenter);
                indices.Add(topStart + (uint)i);
                indices.Add(topStart + (uint)next);

                indices.Add(bottomCenter);
                indices.Add(bottomStart + (uint)next);
                indices.Add(bottomStart + (uint)i);

                uint topA = topStart + (uint)i;
                uint topB = topStart + (uint)next;
                uint bottomA = bottomStart + (uint)i;
                uint bottomB = bottomStart + (uint)next;

                indices.Add(bottomA);
                indices.Add(topA);
                indices.Add(topB);

                indices.Add(bottomA);
                indices.Add(topB);
                indices.Add(bottomB);
            }
        }

        /// <summary>
        /// Feeds the pixel shader's stress loop, which runs 180 + Intensity² × 120 iterations: Low
        /// 300, Medium 930, High 3,180, Extreme 9,900. Any other level falls back to Medium's 2.5.
        /// </summary>
        private float GetIntensityValue()
        {
            return level switch
            {
                GpuStressLevel.Low => 1.0f,
                GpuStressLevel.Medium => 2.5f,
                GpuStressLevel.High => 5.0f,
                GpuStressLevel.Extreme => 9.0f,
                _ => 2.5f
            };
        }

        /// <summary>
        /// Places four flat rectangles on the bracket's outer face at x 2.422, 0.012 outside the
        /// plate's 2.41 face. They are stacked at y -0.78, -0.48, -0.18 and 0.12, all centred at z
        /// 0.12 and 0.11 wide. AddFlatRect takes y, z, then depth, height and width; the heights
        /// here are 0.2 or 0.28.
        /// </summary>
        private void CreateBracketDetailMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            float x = 2.422f;

            AddFlatRect(
                vertices,
                indices,
                x,
                -0.78f,
                0.12f,
                0.24f, 0.2f, 0.11f);

            AddFlatRect(
                vertices,
                indices,
                x,
                -0.48f,
                0.12f,
                0.30f, 0.28f, 0.11f);

            AddFlatRect(
                vertices,
                indices,
                x,
                -0.18f,
                0.12f,
                0.32f, 0.2f, 0.11f);

            AddFlatRect(
                vertices,
                indices,
                x,
                0.12f,
                0.12f,
                0.38f, 0.28f, 0.11f);

            bracketDetailIndexCount = indices.Count;

            bracketDetailVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            bracketDetailIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Places seven rows of four hexagons, 28 in all, on the bracket's outer side at x 2.423,
        /// with rows from y 0.34 up to 0.82 in steps of 0.08. Odd rows shift by half the 0.082 z
        /// spacing, which staggers the pattern; z starts at -0.13.
        /// </summary>
        private void CreateBracketHoneycombMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            float x = 2.423f;

            float z = 0.12f;

            int rows = 7;
            int columns = 4;

            float radius = 0.045f;

            float spacingY = 0.08f;
            float spacingZ = 0.082f;

            float startY = 0.34f;
            float startZ = z - 0.25f;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    float hexY =
                        startY + row * spacingY;

                    float hexZ =
                        startZ +
                        col * spacingZ +
                        (row % 2 == 0 ? 0f : spacingZ * 0.5f);

                    AddBracketHexHole(
                        vertices,
                        indices,
                        new Vector3(x, hexY, hexZ),
                        radius);
                }
            }

            bracketHoneycombIndexCount = indices.Count;

            bracketHoneycombVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            bracketHoneycombIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Builds a flat hexagon facing +X: a centre vertex and seven rim vertices starting at 30
        /// degrees, the seventh repeating the first, joined by six triangles (centre, k+1, k) for k
        /// from 1 to 6. The radius is the centre-to-corner distance, so 0.045 gives a flat-to-flat
        /// width of about 0.078.
        /// </summary>
        private void AddBracketHexHole(
            List<Vertex3D> vertices,
            List<uint> indices,
            Vector3 center,
            float radius)
        {
            int segments = 6;

            uint startIndex = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                center,
                new Vector3(1, 0, 0),
                new Vector2(0.5f, 0.5f)));

            for (int i = 0; i <= segments; i++)
            {
                float angle =
                    (float)(Math.PI / 6.0 +
                            (i / (double)segments) *
                            Math.PI * 2.0);

                float y =
                    (float)Math.Cos(angle) * radius;

                float z =
                    (float)Math.Sin(angle) * radius;

                vertices.Add(new Vertex3D(
                    center + new Vector3(0, y, z),
                    new Vector3(1, 0, 0),
                    new Vector2(
                        0.5f + (float)Math.Cos(angle) * 0.5f,
                        0.5f + (float)Math.Sin(angle) * 0.5f)));
            }

            for (int i = 1; i <= segments; i++)
            {
                indices.Add(startIndex);
                indices.Add(startIndex + (uint)i + 1);
                indices.Add(startIndex + (uint)i);
            }
        }

        /// <summary>
        /// A single textured quad covering the card's full 4.8 × 1.85 outline at z 0.27, with
        /// normal +Z. Its UVs map the whole image once, with v 0 at the top. Indices start at 0
        /// because it is the only shape in its buffer.
        /// </summary>
        private void CreateBackplateMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            float minX = -2.40f;
            float maxX = 2.40f;

            float topY = 0.925f;
            float bottomY = -0.925f;

            float frontZ = 0.27f;

            // Prostokątny panel żaluzji
            vertices.Add(new Vertex3D(
                new Vector3(minX, bottomY, frontZ),
                new Vector3(0, 0, 1),
                new Vector2(0, 1)));

            vertices.Add(new Vertex3D(
                new Vector3(minX, topY, frontZ),
                new Vector3(0, 0, 1),
                new Vector2(0, 0)));

            vertices.Add(new Vertex3D(
                new Vector3(maxX, topY, frontZ),
                new Vector3(0, 0, 1),
                new Vector2(1, 0)));

            vertices.Add(new Vertex3D(
                new Vector3(maxX, bottomY, frontZ),
                new Vector3(0, 0, 1),
                new Vector2(1, 1)));

            indices.Add(0);
            indices.Add(1);
            indices.Add(2);

            indices.Add(0);
            indices.Add(2);
            indices.Add(3);

            backplateIndexCount = indices.Count;

            backplateVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            backplateIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// One thin box, 4.78 × 1.83 × 0.045, centred at z 0.2. It is drawn with MeshType 31, so
        /// every face shows the whole PCB texture over its 0-to-1 UVs.
        /// </summary>
        private void CreatePcbMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            AddBox(
                vertices,
                indices,
                new Vector3(0f, 0f, 0.2f),
                new Vector3(4.78f, 1.83f, 0.045f)
            );

            pcbIndexCount = indices.Count;

            pcbVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            pcbIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// One solid block, 3.55 × 1.05 × 0.12, centred at (-0.15, 0, 0.12); it spans z 0.06 to
        /// 0.18.
        /// </summary>
        private void CreateRadiatorMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            AddBox(
                vertices,
                indices,
                new Vector3(-0.15f, 0f, 0.120f),
                new Vector3(3.55f, 1.05f, 0.120f));

            radiatorIndexCount = indices.Count;

            radiatorVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            radiatorIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Stacks thin horizontal plates, each 4.35 × 0.008 × 0.2 at z 0.035, every 0.01 in y from
        /// -0.82 to 0.82, up to 165 boxes or about 3,960 vertices. y is a float advanced by
        /// repeated addition, so rounding decides whether the last plate at 0.82 is reached.
        /// </summary>
        private void CreateRadiatorFinMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            // Dense cooling fins
            float startY = -0.82f;
            float endY = 0.82f;
            float finSpacing = 0.010f;

            for (float y = startY; y <= endY; y += finSpacing)
            {
                AddBox(
                    vertices,
                    indices,
                    new Vector3(
                        -0.15f,
                        y,
                        0.035f),
                    new Vector3(
                        4.35f,
                        0.008f,
                        0.200f));
            }

            radiatorFinIndexCount = indices.Count;

            radiatorFinVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            radiatorFinIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// One base strip 2.2 long, centred at x 0.95 and y -0.91, plus contact pads 0.04 apart
        /// starting at x -0.08 and hanging lower at y -0.965. Indices 10 to 12 are skipped, leaving
        /// 43 pads and a gap between x 0.32 and 0.40.
        /// </summary>
        private void CreatePcieConnectorMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            AddBox(
                vertices,
                indices,
                new Vector3(.95f, -0.910f, 0.18f),
                new Vector3(2.20f, 0.055f, 0.018f));

            int contactCount = 46;

            float firstContactX = -0.080f;
            float contactSpacing = 0.04f;

            for (int i = 0; i < contactCount; i++)
            {
                if (i == 10 ||
                    i == 11 ||
                    i == 12)
                    continue;

                float cx = firstContactX + i * contactSpacing;

                AddBox(
                    vertices,
                    indices,
                    new Vector3(
                        cx,
                        -0.965f,
                        0.18f),
                    new Vector3(
                        0.020f,
                        0.055f,
                        0.006f));
            }

            pcieConnectorIndexCount = indices.Count;

            pcieConnectorVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer);

            pcieConnectorIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer);
        }

        /// <summary>
        /// Builds a quad in the YZ plane at a fixed x, with normal +X, spanning height along y and
        /// width along z, centred on (y, z). The triangle order matches AddCustomQuad.
        /// </summary>
        private void AddFlatRect(
            List<Vertex3D> vertices,
            List<uint> indices,
            float x,
            float y,
            float z,
            float depth,
            float height,
            float width)
        {
            uint start = (uint)vertices.Count;

            vertices.Add(new Vertex3D(
                new Vector3(
                    x,
                    y - height / 2f,
                    z - width / 2f),
                new Vector3(1, 0, 0),
                new Vector2(0, 1)));

            vertices.Add(new Vertex3D(
                new Vector3(
                    x,
                    y + height / 2f,
                    z - width / 2f),
                new Vector3(1, 0, 0),
                new Vector2(0, 0)));

            vertices.Add(new Vertex3D(
                new Vector3(
                    x,
                    y + height / 2f,
                    z + width / 2f),
                new Vector3(1, 0, 0),
                new Vector2(1, 0)));

            vertices.Add(new Vertex3D(
                new Vector3(
                    x,
                    y - height / 2f,
                    z + width / 2f),
                new Vector3(1, 0, 0),
                new Vector2(1, 1)));

            indices.Add(start);
            indices.Add(start + 2);
            indices.Add(start + 1);

            indices.Add(start);
            indices.Add(start + 3);
            indices.Add(start + 2);
        }
        
        /// <summary>
        /// One 18 × 10 quad at z 2.8, behind everything else, with normal -Z toward the camera. At
        /// 8.3 units from the camera, the 45° vertical field of view shows a height of about 6.9,
        /// so the quad's 10 units overfill it vertically.
        /// </summary>
        private void CreateBackgroundFxMesh()
        {
            List<Vertex3D> vertices = new();
            List<uint> indices = new();

            // Duży panel za całym komputerem
            AddFace(
                vertices,
                indices,
                new Vector3(0, 0, -1),

                new Vector3(-9.0f, -5.0f, 2.8f),
                new Vector3(-9.0f,  5.0f, 2.8f),
                new Vector3( 9.0f,  5.0f, 2.8f),
                new Vector3( 9.0f, -5.0f, 2.8f)
            );

            backgroundFxIndexCount = indices.Count;

            backgroundFxVertexBuffer =
                device.CreateBuffer(
                    vertices.ToArray(),
                    BindFlags.VertexBuffer
                );

            backgroundFxIndexBuffer =
                device.CreateBuffer(
                    indices.ToArray(),
                    BindFlags.IndexBuffer
                );
        }

        /// <summary>
        /// Same size and format as the back buffer, single-sampled and bound only as a render
        /// target, so the viewport set in InitializeDirect3D fits it too.
        /// </summary>
        private void CreateStressTarget()
        {
            var description =
                new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.R8G8B8A8_UNorm,

                    SampleDescription =
                        new SampleDescription(1, 0),

                    Usage = ResourceUsage.Default,

                    BindFlags =
                        BindFlags.RenderTarget,

                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None
                };

            stressTexture = device.CreateTexture2D(description);

            stressRenderTargetView =
                device.CreateRenderTargetView(stressTexture);
        }

        /// <summary>
        /// Passes per frame for RunOffscreenStressPasses: 3, 6, 11 or 14 from Low to Extreme, and 6
        /// for any other value.
        /// </summary>
        private int GetStressPasses()
        {
            return level switch
            {
                GpuStressLevel.Low => 3,
                GpuStressLevel.Medium => 6,
                GpuStressLevel.High => 11,
                GpuStressLevel.Extreme => 14,
                _ => 6
            };
        }

        /// <summary>
        /// Uses the same path search and WPF decoding as LoadFanLogoTexture. The texture uses
        /// Default usage, and the array's address comes from Marshal.UnsafeAddrOfPinnedArrayElement
        /// instead of a GCHandle.
        /// </summary>
        private void LoadBackplateTexture()
        {
            string texturePath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory,"Textures","backplate.jpg");


            if (!File.Exists(texturePath))
            {
                texturePath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory.Replace( "\\bin\\Release\\","\\bin\\Debug\\"),  "Textures","backplate.jpg");             }

            if (!File.Exists(texturePath))
            {
                throw new Exception( $"Backplate texture not found:\n{texturePath}");
            }

            var wpfBitmap = new WpfBitmapImage();

            wpfBitmap.BeginInit();
            wpfBitmap.UriSource =
                new Uri(
                    texturePath,
                    UriKind.Absolute
                );

            wpfBitmap.CacheOption =
                System
                    .Windows
                    .Media
                    .Imaging
                    .BitmapCacheOption
                    .OnLoad;

            wpfBitmap.EndInit();
            wpfBitmap.Freeze();

            var rgbaBitmap =
                new WpfFormatConvertedBitmap(
                    wpfBitmap,
                    WpfPixelFormats.Bgra32,
                    null,
                    0);

            int textureWidth =
                rgbaBitmap.PixelWidth;

            int textureHeight =
                rgbaBitmap.PixelHeight;

            int rowPitch =
                textureWidth * 4;

            byte[] textureData =
                new byte[
                    rowPitch *
                    textureHeight];

            rgbaBitmap.CopyPixels(
                textureData,
                rowPitch,
                0);

            var textureDescription =
                new Texture2DDescription
                {
                    Width = (uint)textureWidth,
                    Height = (uint)textureHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,

                    SampleDescription =
                        new SampleDescription(1, 0),

                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.ShaderResource,
                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None
                };
            var subresourceData =
                new SubresourceData
                {
                    DataPointer =
                        Marshal.UnsafeAddrOfPinnedArrayElement(
                            textureData,
                            0),

                    RowPitch = (uint)rowPitch
                };

            ID3D11Texture2D texture =
                device.CreateTexture2D(
                    textureDescription,
                    new[] { subresourceData }
                );

            backplateTextureView =
                device
                    .CreateShaderResourceView(
                        texture
                    );
            texture.Dispose();
        }

        /// <summary>
        /// Loads the PCB image the same way as the backplate texture. RenderFrame binds the
        /// resulting view to slot 0 only for the PCB draw.
        /// </summary>
        private void LoadPcbTexture()
        {
            string texturePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Textures",
                "pcb.jpg"
            );

            if (!File.Exists(texturePath))
            {
                texturePath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory
                        .Replace(
                            "\\bin\\Release\\",
                            "\\bin\\Debug\\"
                        ),
                    "Textures",
                    "pcb.jpg"
                );
            }

            if (!File.Exists(texturePath))
            {
                throw new Exception(
                    $"PCB texture not found:\n{texturePath}"
                );
            }

            var wpfBitmap = new WpfBitmapImage();

            wpfBitmap.BeginInit();
            wpfBitmap.UriSource =
                new Uri(
                    texturePath,
                    UriKind.Absolute
                );

            wpfBitmap.CacheOption =
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;

            wpfBitmap.EndInit();
            wpfBitmap.Freeze();

            var rgbaBitmap =
                new WpfFormatConvertedBitmap(
                    wpfBitmap,
                    WpfPixelFormats.Bgra32,
                    null,
                    0);

            int textureWidth =
                rgbaBitmap.PixelWidth;

            int textureHeight =
                rgbaBitmap.PixelHeight;

            int rowPitch =
                textureWidth * 4;

            byte[] textureData =
                new byte[textureHeight * rowPitch];

            rgbaBitmap.CopyPixels(
                textureData,
                rowPitch,
                0);

            var textureDescription =
                new Texture2DDescription
                {
                    Width = (uint)textureWidth,
                    Height = (uint)textureHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,

                    SampleDescription =
                        new SampleDescription(1, 0),

                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.ShaderResource,
                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None
                };
            var subresourceData =
                new SubresourceData
                {
                    DataPointer =
                        Marshal.UnsafeAddrOfPinnedArrayElement(
                            textureData,
                            0),

                    RowPitch = (uint)rowPitch
                };

            ID3D11Texture2D texture =
                device.CreateTexture2D(
                    textureDescription,
                    new[] { subresourceData }
                );

            pcbTextureView =
                device.CreateShaderResourceView(
                    texture
                );


            texture.Dispose();
        }

        /// <summary>
        /// Loads the background image like the fan logo, pinned with a GCHandle into an immutable
        /// texture. RenderFrame binds its view to slot 1 for the MeshType 4 branch, which mirrors u
        /// before sampling.
        /// </summary>
        private void LoadBackgroundTexture()
        {
            string texturePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Textures",
                "background.jpg"
            );

            if (!File.Exists(texturePath))
            {
                texturePath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory
                        .Replace(
                            "\\bin\\Release\\",
                            "\\bin\\Debug\\"
                        ),
                    "Textures",
                    "background.jpg"
                );
            }

            if (!File.Exists(texturePath))
            {
                throw new Exception(
                    $"Background texture not found:\n{texturePath}"
                );
            }

            var wpfBitmap = new WpfBitmapImage();


            wpfBitmap.BeginInit();
            wpfBitmap.UriSource =
                new Uri(
                    texturePath,
                    UriKind.Absolute
                );

            wpfBitmap.CacheOption =
                System
                    .Windows
                    .Media
                    .Imaging
                    .BitmapCacheOption
                    .OnLoad;

            wpfBitmap.EndInit();
            wpfBitmap.Freeze();
             var rgbaBitmap =new WpfFormatConvertedBitmap(
                    wpfBitmap,
                    WpfPixelFormats.Bgra32,
                    null,
                    0);

            int textureWidth =
                rgbaBitmap.PixelWidth;

            int textureHeight =
                rgbaBitmap.PixelHeight;

            int rowPitch =
                textureWidth * 4;

            byte[] textureData =
                new byte[
                    rowPitch *
                    textureHeight];

            rgbaBitmap.CopyPixels(
                textureData,
                rowPitch,
                0);
            
            var pinnedHandle =
                GCHandle.Alloc(
                    textureData,
                    GCHandleType.Pinned);

            try
            {
                var textureDescription =
                    new Texture2DDescription
                    {
                        Width = (uint)textureWidth,
                        Height = (uint)textureHeight,
                        MipLevels = 1,
                        ArraySize = 1,

                        Format =
                            Format
                                .B8G8R8A8_UNorm,

                        SampleDescription =
                            new SampleDescription(
                                1,
                                0),

                        Usage =
                            ResourceUsage.Immutable,

                        BindFlags =
                            BindFlags
                                .ShaderResource,

                        CPUAccessFlags =
                            CpuAccessFlags.None,

                        MiscFlags =
                            ResourceOptionFlags.None
                    };

                var subresourceData =
                    new SubresourceData(
                        pinnedHandle
                            .AddrOfPinnedObject(),
                        (uint)rowPitch);

                ID3D11Texture2D texture =
                    device.CreateTexture2D(
                        textureDescription,
                        new[]
                        {
                    subresourceData
                        });

                backgroundTextureView =
                    device
                        .CreateShaderResourceView(
                            texture);

                texture.Dispose();
            }
            finally
            {
                pinnedHandle.Free();
            }
        }

        /// <summary>
        /// Linear filtering with clamped addressing on every axis, so UVs outside 0 to 1 repeat the
        /// edge texels instead of wrapping. It is bound to s0 and shared by every textured draw.
        /// </summary>
        private void CreateTextureSampler()
        {
            var description =
                new SamplerDescription
                {
                    Filter =
                        Filter.MinMagMipLinear,

                    AddressU =
                        TextureAddressMode.Clamp,

                    AddressV =
                        TextureAddressMode.Clamp,

                    AddressW =
                        TextureAddressMode.Clamp
                };

            textureSampler =
                device.CreateSamplerState(
                    description);
        }

        /// <summary>
        /// Clears running and waits for the render thread to finish its current frame, unless
        /// Dispose is running on that thread, then releases the GPU objects. Unlike Stop, it raises
        /// no TestFinished.
        /// </summary>
        public void Dispose()
        {
            running = false;

            if (renderThread is not null &&
                renderThread.IsAlive &&
                !ReferenceEquals(
                    Thread.CurrentThread,
                    renderThread))
            {
                renderThread.Join();
            }
            pcieConnectorIndexBuffer?.Dispose();
            pcieConnectorVertexBuffer?.Dispose();
            radiatorFinIndexBuffer?.Dispose();
            radiatorFinVertexBuffer?.Dispose();
            radiatorIndexBuffer?.Dispose();
            radiatorVertexBuffer?.Dispose();
            pcbIndexBuffer?.Dispose();
            pcbVertexBuffer?.Dispose();
            fanBladeIndexBuffer?.Dispose();
            fanBladeVertexBuffer?.Dispose();
            fanHubIndexBuffer?.Dispose();
            fanHubVertexBuffer?.Dispose();
            fanBezelIndexBuffer?.Dispose();
            fanBezelVertexBuffer?.Dispose();
            fanRingIndexBuffer?.Dispose();
            fanRingVertexBuffer?.Dispose();
            bracketHoneycombIndexBuffer?.Dispose();
            bracketHoneycombVertexBuffer?.Dispose();
            bracketDetailIndexBuffer?.Dispose();
            bracketDetailVertexBuffer?.Dispose();
            bracketIndexBuffer?.Dispose();
            bracketVertexBuffer?.Dispose();
            screwIndexBuffer?.Dispose();
            screwVertexBuffer?.Dispose();
            backplateIndexBuffer?.Dispose();
            backplateVertexBuffer?.Dispose();
            bodyIndexBuffer?.Dispose();
            bodyVertexBuffer?.Dispose();
            backgroundFxIndexBuffer?.Dispose();
            backgroundFxVertexBuffer?.Dispose();
            smokeIndexBuffer?.Dispose();
            smokeVertexBuffer?.Dispose();
            smokeConstantBuffer?.Dispose();
            smokeInputLayout?.Dispose();
            smokePixelShader?.Dispose();
            smokeVertexShader?.Dispose();
            smokeDepthState?.Dispose();
            smokeBlendState?.Dispose();
            pcbTextureView?.Dispose();
            backplateTextureView?.Dispose();
            textureSampler?.Dispose();
            backgroundTextureView?.Dispose();
            stressRenderTargetView?.Dispose();
            stressTexture?.Dispose();
            sceneConstantBuffer?.Dispose();
            inputLayout?.Dispose();
            pixelShader?.Dispose();
            vertexShader?.Dispose();
            depthDisabledState?.Dispose();
            depthEnabledState?.Dispose();
            depthStencilView?.Dispose();
            depthBuffer?.Dispose();
            renderTargetView?.Dispose();
            swapChain?.Dispose();
            context?.Dispose();
            device?.Dispose();
            fanCapBaseIndexBuffer?.Dispose();
            fanCapBaseVertexBuffer?.Dispose();
            fanCapIndexBuffer?.Dispose();
            fanCapVertexBuffer?.Dispose();
            fanLogoTextureView?.Dispose();
        }

        /// <summary>
        /// Mirrors the HLSL SceneBuffer field for field. The sequential struct layout and the HLSL
        /// packing agree because every group fills whole 16-byte registers: matrices 64 bytes,
        /// vectors 16, and the four floats together 16. Adding a lone float or Vector3 without
        /// padding would shift every later field on the shader side.
        /// </summary>
        private struct SceneBufferData
        {
            public Matrix4x4 WorldViewProjection;
            public Matrix4x4 World;

            public Vector4 LightDirection1;
            public Vector4 LightDirection2;
            public Vector4 LightDirection3;
            public Vector4 LightDirection4;
            public Vector4 LightDirection5;

            public Vector4 LightColor1;
            public Vector4 LightColor2;
            public Vector4 LightColor3;
            public Vector4 LightColor4;
            public Vector4 LightColor5;

            public Vector4 Color;

            /// <summary>
            /// These four floats share one register in this order (LightCount, Time, Intensity,
            /// MeshType), matching the cbuffer declaration.
            /// </summary>
            public float LightCount;
            public float Time;
            public float Intensity;
            public float MeshType;

            public Vector4 PointLightData1;
            public Vector4 PointLightData2;
            public Vector4 PointLightData3;
            public Vector4 PointLightData4;

            public Vector4 PointLightColor1;
            public Vector4 PointLightColor2;
            public Vector4 PointLightColor3;
            public Vector4 PointLightColor4;

            /// <summary>
            /// The shader reads only x, as the point-light count; its loop bound caps the count at
            /// four.
            /// </summary>
            public Vector4 PointLightSettings;
        }

        /// <summary>
        /// Matches SmokeBuffer in both smoke shaders. Padding fills Time's register out to 16
        /// bytes, making 80 bytes in all.
        /// </summary>
        private struct SmokeBufferData
        {
            public Matrix4x4 ViewProjection;
            public float Time;
            public Vector3 Padding;
        }
    }
}
