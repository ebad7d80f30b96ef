/*
 * Shows an animated, lit, faceted gem drawn with Direct3D 11 into a WinForms panel hosted in a WPF
 * window, and keeps the GPU busy by redrawing that gem many times per frame. When the window
 * loads, it copies theme brushes from the owner, creates the panel, reads its size, picks a colour
 * palette from the skin name, creates the device, swap chain, shaders and constant buffer, and
 * then starts a background render loop. Each frame uploads elapsed time, aspect ratio and the
 * palette to one constant buffer shared by both shader stages, draws `_wakePasses` times and
 * presents. Every 30 frames the loop polls an optional load callback and raises or lowers
 * `_wakePasses`. Closing the window cancels the loop, waits briefly for it, then releases every
 * Direct3D object and the panel.
 */
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using WinForms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;

namespace CpuTool;

public partial class GpuWakeWindow : Window
{
    /// <summary>
    /// Mirrors the `cbuffer SceneBuffer` declared in both HLSL strings, field by field. It holds
    /// four floats (16 bytes) followed by four 16-byte vectors, 80 bytes in all, which is a
    /// multiple of 16 as Direct3D 11 constant buffers require. Adding or reordering a field needs
    /// the same change in both shader strings, and the total must stay a multiple of 16.
    /// </summary>
    private struct SceneConstants
    {
        public float Time;
        public float Aspect;
        /// <summary>
        /// These two floats fill out the first 16-byte register so that `DeepColor` starts at byte
        /// 16, matching the `float2 Padding` in the HLSL declaration.
        /// </summary>
        public float Padding1;
        public float Padding2;

        /// <summary>
        /// LoadThemeColors sets the w component of each colour to 1.0; the shaders read only `.rgb`
        /// of these four colours.
        /// </summary>
        public Vector4 DeepColor;
        public Vector4 BaseColor;
        public Vector4 AccentColor;
        public Vector4 HighlightColor;
    }

    /// <summary>
    /// The native handle of this panel is the swap chain's output window. It is created in the
    /// Loaded handler and detached and disposed in the Closed handler.
    /// </summary>
    private WinForms.Panel? _renderPanel;

    /// <summary>
    /// InitializeDirect3D and CreateShaders create these objects, RenderFrame uses them on the
    /// render task, and GpuWakeWindow_Closed disposes them and sets them back to null.
    /// </summary>
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGISwapChain? _swapChain;
    private ID3D11RenderTargetView? _renderTargetView;

    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11Buffer? _sceneBuffer;

    /// <summary>
    /// StartRenderLoop sets both of these, and GpuWakeWindow_Closed cancels the source, waits on
    /// the task, and then clears them.
    /// </summary>
    private CancellationTokenSource? _renderCancellation;
    private Task? _renderTask;

    /// <summary>
    /// Selects the palette in LoadThemeColors by exact, case-sensitive string match.
    /// </summary>
    private readonly string _skinName;

    /// <summary>
    /// Palette copied into the constant buffer on every frame; it is set once in the Loaded handler
    /// before the loop starts.
    /// </summary>
    private Vector4 _deepColor;
    private Vector4 _baseColor;
    private Vector4 _accentColor;
    private Vector4 _highlightColor;

    /// <summary>
    /// Optional callback that AdjustWakeLoad polls every 30 frames, on the render task's thread
    /// rather than the UI thread. Its result is compared with 25 and 65. When the callback is null,
    /// `_wakePasses` stays at its starting value of 100.
    /// </summary>
    public Func<double>? GetGpuLoad { get; set; }

    /// <summary>
    /// Nothing calls this. Both branches return the same four float3 literals, so the result does
    /// not depend on whether the accent brush is green.
    /// </summary>
    private (string deep, string baseColor, string accent, string highlight) GetWakeThemeColors()
    {
        if (Application.Current.TryFindResource("HdtRedBrush") is SolidColorBrush accent)
        {
            Color color = accent.Color;
            bool isGreen = color.G > color.R;

            if (isGreen)
            {
                return (
                    "float3(0.008, 0.075, 0.018)",
                    "float3(0.055, 0.38, 0.075)",
                    "float3(0.34, 1.00, 0.055)",
                    "float3(0.80, 1.00, 0.52)"
                );
            }
        }

        return (
            "float3(0.008, 0.075, 0.018)",
            "float3(0.055, 0.38, 0.075)",
            "float3(0.34, 1.00, 0.055)",
            "float3(0.80, 1.00, 0.52)"
        );
    }

    /// <summary>
    /// Client size of the panel in pixels, read once in the Loaded handler and never below 1. The
    /// swap chain and viewport use twice these values, and the aspect ratio uses their quotient.
    /// </summary>
    private int _renderWidth = 1;
    private int _renderHeight = 1;
    /// <summary>
    /// Set only when device and swap chain creation fails, so that the Loaded handler shows the
    /// DirectX 11 message instead of the generic one.
    /// </summary>
    private bool _dx11InitializationFailed;
    /// <summary>
    /// Number of identical draws per frame in RenderFrame. It starts at 100, changes in steps of
    /// 20, and AdjustWakeLoad clamps it to the range 10 to 1000.
    /// </summary>
    private int _wakePasses = 100;
    /// <summary>
    /// The field initializer runs when the object is constructed, so the shader's Time counts
    /// seconds from window creation, not from the first rendered frame.
    /// </summary>
    private DateTime _renderStartTime = DateTime.UtcNow;

    public GpuWakeWindow(string skinName)
    {
        // Builds the XAML-declared elements, including GpuRenderHost, which the Loaded and Closed
        // handlers use.
        InitializeComponent();

        _skinName = skinName;

        // Direct3D setup waits for Loaded. The Closed handler is where resources are released,
        // including when Loaded itself calls Close after a failed initialization.
        Loaded += GpuWakeWindow_Loaded;
        Closed += GpuWakeWindow_Closed;
    }

    /// <summary>
    /// Steps the pass count toward a target band of 25 to 65 by the callback's reading. For
    /// example, from 100 passes a reading of 20 gives 120, a reading of 70 gives 80, and any
    /// reading from 25 to 65 inclusive leaves 100 unchanged.
    /// </summary>
    private void AdjustWakeLoad()
    {
        if (GetGpuLoad == null)
            return;

        // Runs on the render task's thread, because only the loop in StartRenderLoop calls this
        // method.
        double load = GetGpuLoad();

        if (load < 25)
            _wakePasses += 20;
        else if (load > 65)
            _wakePasses -= 20;

        // Keeps at least 10 draws per frame and at most 1000, whatever sequence of readings
        // arrives.
        _wakePasses = Math.Clamp(_wakePasses, 10, 1000);
    }

    /// <summary>
    /// Fills the four palette fields from `_skinName`. A name that matches no case, including null,
    /// falls through to the default palette.
    /// </summary>
    private void LoadThemeColors()
    {
        switch (_skinName)
        {
            case "TitanForge":
                _deepColor = new Vector4(0.045f, 0.021f, 0.012f, 1.0f);
                _baseColor = new Vector4(0.270f, 0.075f, 0.025f, 1.0f);
                _accentColor = new Vector4(1.000f, 0.290f, 0.045f, 1.0f);
                _highlightColor = new Vector4(1.000f, 0.760f, 0.320f, 1.0f);
                break;

            case "CyberRed":
                _deepColor = new Vector4(0.008f, 0.075f, 0.018f, 1.0f);
                _baseColor = new Vector4(0.055f, 0.380f, 0.075f, 1.0f);
                _accentColor = new Vector4(0.340f, 1.000f, 0.055f, 1.0f);
                _highlightColor = new Vector4(0.800f, 1.000f, 0.520f, 1.0f);
                break;

            case "LightPurple":
                _deepColor = new Vector4(0.055f, 0.018f, 0.090f, 1.0f);
                _baseColor = new Vector4(0.230f, 0.080f, 0.420f, 1.0f);
                _accentColor = new Vector4(0.620f, 0.200f, 1.000f, 1.0f);
                _highlightColor = new Vector4(0.870f, 0.700f, 1.000f, 1.0f);
                break;

            case "BlueSteel":
                _deepColor = new Vector4(0.120f, 0.040f, 0.005f, 1.0f);
                _baseColor = new Vector4(0.480f, 0.160f, 0.015f, 1.0f);
                _accentColor = new Vector4(1.0f, 0.38f, 0.025f, 1.0f);
                _highlightColor = new Vector4(1.000f, 0.820f, 0.420f, 1.0f);
                break;

            case "DarkYellow":
                _deepColor = new Vector4(0.090f, 0.060f, 0.008f, 1.0f);
                _baseColor = new Vector4(0.380f, 0.260f, 0.035f, 1.0f);
                _accentColor = new Vector4(0.950f, 0.670f, 0.100f, 1.0f);
                _highlightColor = new Vector4(1.000f, 0.900f, 0.500f, 1.0f);
                break;

            case "MaxGreen":
                _deepColor = new Vector4(0.105f, 0.012f, 0.004f, 1.0f);
                _baseColor = new Vector4(0.460f, 0.055f, 0.012f, 1.0f);
                _accentColor = new Vector4(1.0f, 0.12f, 0.015f, 1.0f);
                _highlightColor = new Vector4(1.000f, 0.580f, 0.180f, 1.0f);
                break;

            case "SunsetNavy":
                _deepColor = new Vector4(0.020f, 0.043f, 0.080f, 1.0f);
                _baseColor = new Vector4(0.045f, 0.110f, 0.200f, 1.0f);
                _accentColor = new Vector4(1.0f, 0.82f, 0.000f, 1.0f);
                _highlightColor = new Vector4(1.000f, 0.930f, 0.550f, 1.0f);
                break;

            case "ArcticCyan":
                _deepColor = new Vector4(0.020f, 0.045f, 0.055f, 1.0f);
                _baseColor = new Vector4(0.040f, 0.180f, 0.240f, 1.0f);
                _accentColor = new Vector4(0.000f, 0.750f, 1.000f, 1.0f);
                _highlightColor = new Vector4(0.450f, 0.880f, 1.000f, 1.0f);
                break;

            case "ZeroGravity":
                _deepColor = new Vector4(0.020f, 0.022f, 0.035f, 1.0f);
                _baseColor = new Vector4(0.075f, 0.070f, 0.120f, 1.0f);
                _accentColor = new Vector4(0.570f, 0.470f, 1.000f, 1.0f);
                _highlightColor = new Vector4(0.780f, 0.730f, 1.000f, 1.0f);
                break;

            case "BlackNoir":
                _deepColor = new Vector4(0.008f, 0.008f, 0.008f, 1.0f);
                _baseColor = new Vector4(0.055f, 0.055f, 0.055f, 1.0f);
                _accentColor = new Vector4(0.720f, 0.720f, 0.720f, 1.0f);
                _highlightColor = new Vector4(0.960f, 0.960f, 0.960f, 1.0f);
                break;

            case "RainbowABCD":
                _deepColor = new Vector4(0.030f, 0.015f, 0.060f, 1.0f);
                _baseColor = new Vector4(0.120f, 0.040f, 0.180f, 1.0f);
                _accentColor = new Vector4(1.0f, 0.180f, 0.720f, 1.0f);
                _highlightColor = new Vector4(0.200f, 0.950f, 1.0f, 1.0f);
                break;

            case "YellowChameleon":
                _deepColor = new Vector4(0.055f, 0.030f, 0.005f, 1.0f);
                _baseColor = new Vector4(0.180f, 0.085f, 0.010f, 1.0f);
                _accentColor = new Vector4(0.95f, 0.42f, 0.03f, 1.0f);
                _highlightColor = new Vector4(0.95f, 0.10f, 0.04f, 1.0f);
                break;

            case "DreamingOfZion":
                _deepColor = new Vector4(0.008f, 0.030f, 0.010f, 1.0f);
                _baseColor = new Vector4(0.020f, 0.090f, 0.028f, 1.0f);
                _accentColor = new Vector4(0.22f, 1.00f, 0.08f, 1.0f);
                _highlightColor = new Vector4(0.48f, 1.00f, 0.18f, 1.0f);
                break;

            // Fallback palette used for any unmatched skin name.
            default:
                _deepColor = new Vector4(0.008f, 0.075f, 0.018f, 1.0f);
                _baseColor = new Vector4(0.055f, 0.380f, 0.075f, 1.0f);
                _accentColor = new Vector4(0.340f, 1.000f, 0.055f, 1.0f);
                _highlightColor = new Vector4(0.800f, 1.000f, 0.520f, 1.0f);
                break;
        }
    }

    /// <summary>
    /// The order of steps matters. Theme resources need Owner; the panel must exist before its
    /// handle and size are read; the size must be known before the swap chain is sized; and colours
    /// must be set before the first frame reads them.
    /// </summary>
    private void GpuWakeWindow_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        LoadWindowThemeResources();

        // Filling the host lets the panel's client size follow the host's area when the size is
        // read below.
        _renderPanel = new WinForms.Panel
        {
            Dock = WinForms.DockStyle.Fill
        };

        // Placing the panel in the host embeds its native window in this WPF window; the Closed
        // handler undoes this.
        GpuRenderHost.Child = _renderPanel;

        // Creates the panel's native window now, so that the handle and ClientSize read next refer
        // to a created control.
        _renderPanel.CreateControl();

        // A zero-sized panel still yields 1, which keeps the swap chain dimensions and the aspect
        // divisor nonzero.
        _renderWidth = Math.Max(
            1,
            _renderPanel.ClientSize.Width);

        _renderHeight = Math.Max(
            1,
            _renderPanel.ClientSize.Height);

        LoadThemeColors();

        // Any false result ends the window. `_dx11InitializationFailed` tells device creation
        // failure apart from a missing handle, a missing render target view or shader setup
        // failure.
        if (!InitializeDirect3D())
        {
            if (_dx11InitializationFailed)
            {
                MessageBox.Show(
                    "GPU Wake requires a DirectX 11 compatible graphics card and driver.\n\n" +
                    "Direct3D 11 could not be initialized on this system.",
                    "GPU Wake - DirectX 11 required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(
                    "GPU Wake could not initialize the Direct3D renderer.",
                    "GPU Wake",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            // Close raises Closed, which disposes whatever was created before the failure.
            Close();
            // Returning here means the render loop never starts for a window that failed
            // initialization.
            return;
        }

        StartRenderLoop();
    }

    /// <summary>
    /// Returns true only when the device, context, swap chain and render target view exist and
    /// CreateShaders also succeeds.
    /// </summary>
    private bool InitializeDirect3D()
    {
        // Returns false without setting the DirectX 11 flag, so the Loaded handler shows the
        // generic message.
        if (_renderPanel == null ||
            _renderPanel.Handle == IntPtr.Zero)
        {
            return false;
        }

        // Back buffers are twice the panel size in each direction; a 400×300 panel gives 800×600
        // buffers. RenderFrame's viewport uses the same factor, so it covers the whole buffer.
        uint width =
            (uint)(_renderWidth * 2);

        uint height =
            (uint)(_renderHeight * 2);

        // Two single-sampled buffers with 8-bit RGBA, presented with the discard swap effect and a
        // refresh rate of 60/1.
        var swapChainDescription =
            new SwapChainDescription
            {
                BufferCount = 2,
                BufferDescription =
                    new ModeDescription(
                        width,
                        height,
                        new Rational(
                            60,
                            1),
                        Format.R8G8B8A8_UNorm),
                BufferUsage =
                    Usage.RenderTargetOutput,
                OutputWindow =
                    _renderPanel.Handle,
                SampleDescription =
                    new SampleDescription(
                        1,
                        0),
                SwapEffect =
                    SwapEffect.Discard
            };

        // Only feature level 11_0 is requested, so hardware without it makes device creation fail
        // and sets the DirectX 11 flag.
        var featureLevels =
            new[]
            {
                Vortice.Direct3D.FeatureLevel.Level_11_0
            };

        // A null adapter selects the default adapter. The achieved feature level is discarded
        // through `out _`, because only 11_0 could be returned.
        Result result =
            D3D11.D3D11CreateDeviceAndSwapChain
            (
                null,
                Vortice.Direct3D.DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                featureLevels,
                swapChainDescription,
                out _swapChain!,
                out _device!,
                out _,
                out _context!
            );

        // A failure result or any missing output counts as Direct3D 11 being unavailable.
        if (result.Failure ||
            _device == null ||
            _context == null ||
            _swapChain == null)
        {
            _dx11InitializationFailed = true;
            return false;
        }

        // `using` releases only this local reference to buffer 0 when the method returns; the
        // render target view is created from it first.
        using var backBuffer =
            _swapChain.GetBuffer<ID3D11Texture2D>(0);

        _renderTargetView =
            _device.CreateRenderTargetView(
                backBuffer);

        if (_renderTargetView == null)
        {
            return false;
        }

        // Shader and constant buffer creation decides the overall result.
        return CreateShaders();
    }

    /// <summary>
    /// Compiles one HLSL source twice, once with the VSMain entry point for `vs_5_0` and once with
    /// PSMain for `ps_5_0`. The two strings are identical, so any change to the cbuffer, VSOutput
    /// or a helper must be made in both. The vertex shader builds 32 triangles from SV_VertexID
    /// alone, so no vertex buffer exists. It returns true only when both shaders and the constant
    /// buffer were created.
    /// </summary>
    private bool CreateShaders()
    {
        if (_device == null)
        {
            return false;
        }
        Result result;
        Blob vsBlob;
        Blob vsError;

        // Compiled with no macros and no include handler. The source name only labels compiler
        // messages, and optimization level 3 is used.
        result =
            Compiler.Compile
            (
@"
cbuffer SceneBuffer : register(b0)
{
    float Time;
    float Aspect;
    float2 Padding;

    float4 DeepColor;
    float4 BaseColor;
    float4 AccentColor;
    float4 HighlightColor;
};

struct VSOutput
{
    float4 Position : SV_POSITION;
    float3 Normal   : NORMAL;
    float3 WorldPos : TEXCOORD0;
    float Face      : TEXCOORD1;
};

static const float TWO_PI =
    6.28318530718;

float3 RotateY(
    float3 p,
    float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
         p.x * c + p.z * s,
         p.y,
        -p.x * s + p.z * c);
}

float3 RotateX(
    float3 p,
    float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
        p.x,
        p.y * c - p.z * s,
        p.y * s + p.z * c);
}

float3 RotateZ(
    float3 p,
    float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
        p.x * c - p.y * s,
        p.x * s + p.y * c,
        p.z);
}

float RadiusVariation(
    uint index)
{
    float i =
        (float)index;

    return
        1.0 +
        sin(i * 2.37) * 0.055 +
        cos(i * 1.61) * 0.035;
}

float3 UpperRing(
    uint index)
{
    float angle =
        TWO_PI *
        ((float)index / 8.0);

    float radius =
        0.78 *
        RadiusVariation(index);

    return float3(
        cos(angle) * radius,
        0.43 +
        sin((float)index * 1.9) * 0.035,
        sin(angle) * radius);
}

float3 MiddleRing(
    uint index)
{
    float angle =
        TWO_PI *
        (((float)index + 0.5) / 8.0);

    float radius =
        1.03 *
        RadiusVariation(index + 11);

    return float3(
        cos(angle) * radius,
        -0.24 +
        cos((float)index * 1.55) * 0.045,
        sin(angle) * radius);
}

float3 TopPoint()
{
    return float3(
        0.04,
        1.48,
        -0.03);
}

float3 BottomPoint()
{
    return float3(
        -0.05,
        -1.42,
        0.04);
}

float3 GetTriangleVertex(
    uint triangleIndex,
    uint corner)
{
    /*
     * Górna korona.
     */
    if (triangleIndex < 8)
    {
        uint i =
            triangleIndex;

        uint next =
            (i + 1) % 8;

        if (corner == 0)
        {
            return TopPoint();
        }

        if (corner == 1)
        {
            return UpperRing(i);
        }

        return UpperRing(next);
    }

    /*
     * Środkowy pas.
     */
    if (triangleIndex < 24)
    {
        uint localTriangle =
            triangleIndex - 8;

        uint segment =
            localTriangle / 2;

        uint side =
            localTriangle % 2;

        uint next =
            (segment + 1) % 8;

        float3 upperA =
            UpperRing(segment);

        float3 upperB =
            UpperRing(next);

        float3 middleA =
            MiddleRing(segment);

        float3 middleB =
            MiddleRing(next);

        if (side == 0)
        {
            if (corner == 0)
            {
                return upperA;
            }

            if (corner == 1)
            {
                return middleA;
            }

            return upperB;
        }
        else
        {
            if (corner == 0)
            {
                return upperB;
            }

            if (corner == 1)
            {
                return middleA;
            }

            return middleB;
        }
    }

    /*
     * Dolna korona.
     */
    uint bottomTriangle =
        triangleIndex - 24;

    uint bottomNext =
        (bottomTriangle + 1) % 8;

    if (corner == 0)
    {
        return BottomPoint();
    }

    if (corner == 1)
    {
        return MiddleRing(bottomNext);
    }

    return MiddleRing(bottomTriangle);
}

VSOutput VSMain(
    uint vertexId : SV_VertexID)
{
    VSOutput output;

    uint triangleIndex =
        vertexId / 3;

    uint corner =
        vertexId % 3;

    float3 p0 =
        GetTriangleVertex(
            triangleIndex,
            0);

    float3 p1 =
        GetTriangleVertex(
            triangleIndex,
            1);

    float3 p2 =
        GetTriangleVertex(
            triangleIndex,
            2);

    float3 p =
        GetTriangleVertex(
            triangleIndex,
            corner);

    float3 normal =
        normalize(
            cross(
                p1 - p0,
                p2 - p0));

    /*
     * Powolny obrót.
     */
    float rotationY =
        Time * 0.48;

    /*
     * Delikatne dryfowanie rdzenia.
     */
    float rotationX =
        -0.23 +
        sin(Time * 0.31) *
        0.075;

    float rotationZ =
        sin(Time * 0.22) *
        0.055;

    p =
        RotateY(
            p,
            rotationY);

    p =
        RotateX(
            p,
            rotationX);

    p =
        RotateZ(
            p,
            rotationZ);

    normal =
        RotateY(
            normal,
            rotationY);

    normal =
        RotateX(
            normal,
            rotationX);

    normal =
        RotateZ(
            normal,
            rotationZ);

    normal =
        normalize(normal);

    /*
     * Minimalne unoszenie.
     */
    p.y +=
        sin(Time * 0.75) *
        0.035;

    float depth =
        p.z + 4.4;

    float perspective =
        2.30 / depth;

    float2 screen =
        float2(
            p.x *
            perspective /
            Aspect,

            p.y *
            perspective);

    output.Position =
        float4(
            screen,
            0.40,
            1.0);

    output.Normal =
        normal;

    output.WorldPos =
        p;

    output.Face =
        (float)triangleIndex;

    return output;
}

float3 CalculateLight(
    float3 normal,
    float3 viewDirection,
    float3 lightDirection,
    float3 lightColor,
    float diffuseStrength,
    float specularStrength,
    float shininess)
{
    float diffuse =
        saturate(
            dot(
                normal,
                -lightDirection));

    float3 reflected =
        reflect(
            lightDirection,
            normal);

    float specular =
        pow(
            saturate(
                dot(
                    reflected,
                    viewDirection)),
            shininess);

    return
        lightColor *
        (
            diffuse *
            diffuseStrength +

            specular *
            specularStrength
        );
}

float4 PSMain(
    VSOutput input) : SV_TARGET
{
    float3 normal =
        normalize(
            input.Normal);

    float3 viewDirection =
        normalize(
            float3(
                0.0,
                0.0,
                -1.0));

    /*
     * Kierunki świateł pozostają identyczne
     * dla wszystkich motywów.
     */
    float3 keyLightDirection =
        normalize(
            float3(
                -0.65,
                 0.80,
                -0.70));

    float3 fillLightDirection =
        normalize(
            float3(
                 0.85,
                -0.15,
                -0.35));

    float3 rimLightDirection =
        normalize(
            float3(
                 0.10,
                -0.80,
                 0.60));

    /*
     * Kolory świateł są generowane
     * z aktualnego motywu.
     */

    float3 keyLightColor =
        lerp(
            AccentColor.rgb,
            HighlightColor.rgb,
            0.48);

    float3 fillLightColor =
        lerp(
            BaseColor.rgb,
            AccentColor.rgb,
            0.38);

    float3 secondaryLightColor =
        lerp(
            AccentColor.rgb,
            HighlightColor.rgb,
            0.18);

    float3 keyLight =
        CalculateLight(
            normal,
            viewDirection,
            keyLightDirection,
            keyLightColor,
            0.75,
            1.15,
            42.0);

    float3 fillLight =
        CalculateLight(
            normal,
            viewDirection,
            fillLightDirection,
            fillLightColor,
            0.42,
            0.55,
            22.0);

    float3 secondaryLight =
        CalculateLight(
            normal,
            viewDirection,
            rimLightDirection,
            secondaryLightColor,
            0.30,
            0.72,
            54.0);

    /*
     * Fresnel.
     */
    float facing =
        saturate(
            abs(
                dot(
                    normal,
                    viewDirection)));

    float fresnel =
        pow(
            1.0 -
            facing,
            2.4);

    /*
     * Sztuczne odbicie otoczenia.
     */
    float upperEnvironment =
        saturate(
            normal.y *
            0.5 +
            0.5);

    float sideEnvironment =
        saturate(
            normal.x *
            0.5 +
            0.5);

    /*
     * Ruchomy refleks.
     */
    float movingReflection =
        pow(
            saturate(
                sin(
                    input.WorldPos.y * 2.4 +
                    input.WorldPos.x * 1.3 -
                    Time * 0.85) *
                0.5 +
                0.5),
            7.0);

    /*
     * Minimalna różnica pomiędzy
     * poszczególnymi fasetami.
     */
    float facetVariation =
        0.88 +
        frac(
            sin(
                input.Face *
                37.173) *
            1437.31) *
        0.18;

    /*
     * Materiał zależny od motywu.
     */
    float environmentMix =
        upperEnvironment *
        0.58 +
        sideEnvironment *
        0.42;

    float3 color =
        lerp(
            DeepColor.rgb,
            BaseColor.rgb,
            0.35 +
            environmentMix *
            0.45);

    /*
     * Trzy źródła światła.
     */
    color +=
        keyLight;

    color +=
        fillLight;

    color +=
        secondaryLight;

    /*
     * Rim light / Fresnel.
     */
    color +=
        AccentColor.rgb *
        fresnel *
        0.52;

    /*
     * Przesuwający się refleks.
     */
    color +=
        HighlightColor.rgb *
        movingReflection *
        0.32;

    /*
     * Ostry refleks metaliczno-szklany.
     */
    float sharpReflection =
        pow(
            saturate(
                dot(
                    normal,
                    normalize(
                        float3(
                            -0.28,
                             0.42,
                            -0.86)))),
            18.0);

    color +=
        HighlightColor.rgb *
        sharpReflection *
        0.42;

    /*
     * Bardzo delikatne pulsowanie.
     */
    float pulse =
        0.975 +
        sin(Time * 1.45) *
        0.025;

    color *=
        pulse;

    color *=
        facetVariation;

    /*
     * Fasety nigdy nie schodzą
     * do pełnej czerni.
     */
    color =
        max(
            color,
            DeepColor.rgb *
            0.85);

    /*
     * Delikatny tonemapping.
     */
    color =
        color /
        (color + 0.82);

    /*
     * Końcowy refleks przy krawędziach.
     */
    color +=
        HighlightColor.rgb *
        fresnel *
        movingReflection *
        0.14;

    return float4(
        color,
        1.0);
}
",
            Array.Empty<ShaderMacro>(),
            null!,
            "VSMain",
            "GpuWakeShader.hlsl",
            "vs_5_0",
            ShaderFlags.OptimizationLevel3,
            0,
            out vsBlob!,
            out vsError!);

        using Blob vsErrorBlob =
            vsError;

        // On failure the method returns without reading the error text; the `using` above releases
        // the error blob, and `using` on a null reference is allowed.
        if (result.Failure ||
            vsBlob == null)
        {
            vsBlob?.Dispose();

            return false;
        }

        // Same source as above, compiled for the pixel stage.
        result =
            Compiler.Compile
            (
@"
cbuffer SceneBuffer : register(b0)
{
    float Time;
    float Aspect;
    float2 Padding;

    float4 DeepColor;
    float4 BaseColor;
    float4 AccentColor;
    float4 HighlightColor;
};

struct VSOutput
{
    float4 Position : SV_POSITION;
    float3 Normal   : NORMAL;
    float3 WorldPos : TEXCOORD0;
    float Face      : TEXCOORD1;
};

static const float TWO_PI =
    6.28318530718;

float3 RotateY(
    float3 p,
    float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
         p.x * c + p.z * s,
         p.y,
        -p.x * s + p.z * c);
}

float3 RotateX(
    float3 p,
    float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
        p.x,
        p.y * c - p.z * s,
        p.y * s + p.z * c);
}

float3 RotateZ(
    float3 p,
    float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
        p.x * c - p.y * s,
        p.x * s + p.y * c,
        p.z);
}

float RadiusVariation(
    uint index)
{
    float i =
        (float)index;

    return
        1.0 +
        sin(i * 2.37) * 0.055 +
        cos(i * 1.61) * 0.035;
}

float3 UpperRing(
    uint index)
{
    float angle =
        TWO_PI *
        ((float)index / 8.0);

    float radius =
        0.78 *
        RadiusVariation(index);

    return float3(
        cos(angle) * radius,
        0.43 +
        sin((float)index * 1.9) * 0.035,
        sin(angle) * radius);
}

float3 MiddleRing(
    uint index)
{
    float angle =
        TWO_PI *
        (((float)index + 0.5) / 8.0);

    float radius =
        1.03 *
        RadiusVariation(index + 11);

    return float3(
        cos(angle) * radius,
        -0.24 +
        cos((float)index * 1.55) * 0.045,
        sin(angle) * radius);
}

float3 TopPoint()
{
    return float3(
        0.04,
        1.48,
        -0.03);
}

float3 BottomPoint()
{
    return float3(
        -0.05,
        -1.42,
        0.04);
}

float3 GetTriangleVertex(
    uint triangleIndex,
    uint corner)
{
    /*
     * Górna korona.
     */
    if (triangleIndex < 8)
    {
        uint i =
            triangleIndex;

        uint next =
            (i + 1) % 8;

        if (corner == 0)
        {
            return TopPoint();
        }

        if (corner == 1)
        {
            return UpperRing(i);
        }

        return UpperRing(next);
    }

    /*
     * Środkowy pas.
     */
    if (triangleIndex < 24)
    {
        uint localTriangle =
            triangleIndex - 8;

        uint segment =
            localTriangle / 2;

        uint side =
            localTriangle % 2;

        uint next =
            (segment + 1) % 8;

        float3 upperA =
            UpperRing(segment);

        float3 upperB =
            UpperRing(next);

        float3 middleA =
            MiddleRing(segment);

        float3 middleB =
            MiddleRing(next);

        if (side == 0)
        {
            if (corner == 0)
            {
                return upperA;
            }

            if (corner == 1)
            {
                return middleA;
            }

            return upperB;
        }
        else
        {
            if (corner == 0)
            {
                return upperB;
            }

            if (corner == 1)
            {
                return middleA;
            }

            return middleB;
        }
    }

    /*
     * Dolna korona.
     */
    uint bottomTriangle =
        triangleIndex - 24;

    uint bottomNext =
        (bottomTriangle + 1) % 8;

    if (corner == 0)
    {
        return BottomPoint();
    }

    if (corner == 1)
    {
        return MiddleRing(bottomNext);
    }

    return MiddleRing(bottomTriangle);
}

VSOutput VSMain(
    uint vertexId : SV_VertexID)
{
    VSOutput output;

    uint triangleIndex =
        vertexId / 3;

    uint corner =
        vertexId % 3;

    float3 p0 =
        GetTriangleVertex(
            triangleIndex,
            0);

    float3 p1 =
        GetTriangleVertex(
            triangleIndex,
            1);

    float3 p2 =
        GetTriangleVertex(
            triangleIndex,
            2);

    float3 p =
        GetTriangleVertex(
            triangleIndex,
            corner);

    float3 normal =
        normalize(
            cross(
                p1 - p0,
                p2 - p0));

    /*
     * Powolny obrót.
     */
    float rotationY =
        Time * 0.48;

    /*
     * Delikatne dryfowanie rdzenia.
     */
    float rotationX =
        -0.23 +
        sin(Time * 0.31) *
        0.075;

    float rotationZ =
        sin(Time * 0.22) *
        0.055;

    p =
        RotateY(
            p,
            rotationY);

    p =
        RotateX(
            p,
            rotationX);

    p =
        RotateZ(
            p,
            rotationZ);

    normal =
        RotateY(
            normal,
            rotationY);

    normal =
        RotateX(
            normal,
            rotationX);

    normal =
        RotateZ(
            normal,
            rotationZ);

    normal =
        normalize(normal);

    /*
     * Minimalne unoszenie.
     */
    p.y +=
        sin(Time * 0.75) *
        0.035;

    float depth =
        p.z + 4.4;

    float perspective =
        2.30 / depth;

    float2 screen =
        float2(
            p.x *
            perspective /
            Aspect,

            p.y *
            perspective);

    output.Position =
        float4(
            screen,
            0.40,
            1.0);

    output.Normal =
        normal;

    output.WorldPos =
        p;

    output.Face =
        (float)triangleIndex;

    return output;
}

float3 CalculateLight(
    float3 normal,
    float3 viewDirection,
    float3 lightDirection,
    float3 lightColor,
    float diffuseStrength,
    float specularStrength,
    float shininess)
{
    float diffuse =
        saturate(
            dot(
                normal,
                -lightDirection));

    float3 reflected =
        reflect(
            lightDirection,
            normal);

    float specular =
        pow(
            saturate(
                dot(
                    reflected,
                    viewDirection)),
            shininess);

    return
        lightColor *
        (
            diffuse *
            diffuseStrength +

            specular *
            specularStrength
        );
}

float4 PSMain(
    VSOutput input) : SV_TARGET
{
    float3 normal =
        normalize(
            input.Normal);

    float3 viewDirection =
        normalize(
            float3(
                0.0,
                0.0,
                -1.0));

    /*
     * Kierunki świateł pozostają identyczne
     * dla wszystkich motywów.
     */
    float3 keyLightDirection =
        normalize(
            float3(
                -0.65,
                 0.80,
                -0.70));

    float3 fillLightDirection =
        normalize(
            float3(
                 0.85,
                -0.15,
                -0.35));

    float3 rimLightDirection =
        normalize(
            float3(
                 0.10,
                -0.80,
                 0.60));

    /*
     * Kolory świateł są generowane
     * z aktualnego motywu.
     */

    float3 keyLightColor =
        lerp(
            AccentColor.rgb,
            HighlightColor.rgb,
            0.48);

    float3 fillLightColor =
        lerp(
            BaseColor.rgb,
            AccentColor.rgb,
            0.38);

    float3 secondaryLightColor =
        lerp(
            AccentColor.rgb,
            HighlightColor.rgb,
            0.18);

    float3 keyLight =
        CalculateLight(
            normal,
            viewDirection,
            keyLightDirection,
            keyLightColor,
            0.75,
            1.15,
            42.0);

    float3 fillLight =
        CalculateLight(
            normal,
            viewDirection,
            fillLightDirection,
            fillLightColor,
            0.42,
            0.55,
            22.0);

    float3 secondaryLight =
        CalculateLight(
            normal,
            viewDirection,
            rimLightDirection,
            secondaryLightColor,
            0.30,
            0.72,
            54.0);

    /*
     * Fresnel.
     */
    float facing =
        saturate(
            abs(
                dot(
                    normal,
                    viewDirection)));

    float fresnel =
        pow(
            1.0 -
            facing,
            2.4);

    /*
     * Sztuczne odbicie otoczenia.
     */
    float upperEnvironment =
        saturate(
            normal.y *
            0.5 +
            0.5);

    float sideEnvironment =
        saturate(
            normal.x *
            0.5 +
            0.5);

    /*
     * Ruchomy refleks.
     */
    float movingReflection =
        pow(
            saturate(
                sin(
                    input.WorldPos.y * 2.4 +
                    input.WorldPos.x * 1.3 -
                    Time * 0.85) *
                0.5 +
                0.5),
            7.0);

    /*
     * Minimalna różnica pomiędzy
     * poszczególnymi fasetami.
     */
    float facetVariation =
        0.88 +
        frac(
            sin(
                input.Face *
                37.173) *
            1437.31) *
        0.18;

    /*
     * Materiał zależny od motywu.
     */
    float environmentMix =
        upperEnvironment *
        0.58 +
        sideEnvironment *
        0.42;

    float3 color =
        lerp(
            DeepColor.rgb,
            BaseColor.rgb,
            0.35 +
            environmentMix *
            0.45);

    /*
     * Trzy źródła światła.
     */
    color +=
        keyLight;

    color +=
        fillLight;

    color +=
        secondaryLight;

    /*
     * Rim light / Fresnel.
     */
    color +=
        AccentColor.rgb *
        fresnel *
        0.52;

    /*
     * Przesuwający się refleks.
     */
    color +=
        HighlightColor.rgb *
        movingReflection *
        0.32;

    /*
     * Ostry refleks metaliczno-szklany.
     */
    float sharpReflection =
        pow(
            saturate(
                dot(
                    normal,
                    normalize(
                        float3(
                            -0.28,
                             0.42,
                            -0.86)))),
            18.0);

    color +=
        HighlightColor.rgb *
        sharpReflection *
        0.42;

    /*
     * Bardzo delikatne pulsowanie.
     */
    float pulse =
        0.975 +
        sin(Time * 1.45) *
        0.025;

    color *=
        pulse;

    color *=
        facetVariation;

    /*
     * Fasety nigdy nie schodzą
     * do pełnej czerni.
     */
    color =
        max(
            color,
            DeepColor.rgb *
            0.85);

    /*
     * Delikatny tonemapping.
     */
    color =
        color /
        (color + 0.82);

    /*
     * Końcowy refleks przy krawędziach.
     */
    color +=
        HighlightColor.rgb *
        fresnel *
        movingReflection *
        0.14;

    return float4(
        color,
        1.0);
}
",
            Array.Empty<ShaderMacro>(),
            null!,
            "PSMain",
            "GpuWakeShader.hlsl",
            "ps_5_0",
            ShaderFlags.OptimizationLevel3,
            0,
            out Blob? psBlob,
            out Blob? psError);

        using Blob psErrorBlob =
            psError;

        // A pixel shader failure must also release the vertex shader bytecode already compiled.
        if (result.Failure ||
            psBlob == null)
        {
            vsBlob.Dispose();
            psBlob?.Dispose();

            return false;
        }

        // Both shaders are created from bytecode without class linkage.
        _vertexShader =
            _device.CreateVertexShader(
                vsBlob,
                null);

        _pixelShader =
            _device.CreatePixelShader(
                psBlob,
                null);

        // Marshal.SizeOf of SceneConstants gives 80 bytes. The buffer uses the default usage and
        // is refilled each frame through UpdateSubresource.
        _sceneBuffer =
            _device.CreateBuffer(
                new BufferDescription(
                    (uint)Marshal.SizeOf<SceneConstants>(),
                    BindFlags.ConstantBuffer));

        // The shader objects are created at this point, so the bytecode blobs are no longer
        // needed.
        vsBlob.Dispose();
        psBlob.Dispose();

        return
            _vertexShader != null &&
            _pixelShader != null &&
            _sceneBuffer != null;
    }

    /// <summary>
    /// Copies six brush keys from the owning main window into this window's own Resources. Keys
    /// that the owner's Resources do not contain are skipped.
    /// </summary>
    private void LoadWindowThemeResources()
    {
        // GPU Wake uruchamiany jest jako osobne okno bez dziedziczenia
        // DynamicResource ze StartWindow/MainWindow. Dlatego kopiujemy pędzle
        // motywu z głównego okna i ustawiamy statycznie w zasięgu tego okna.
        if (Owner is not MainWindow mainWindow)
        {
            // Without an owner of type MainWindow, nothing is copied, so Owner must be set before
            // the window loads for the copy to happen.
            return;
        }

        string[] themeKeys =
        {
            "HdtWindowBrush",
            "HdtRedBrush",
            "HdtRedDimBrush",
            "HdtTextBrush",
            "HdtMutedTextBrush",
            "HdtSoftBorderBrush"
        };

        foreach (string key in themeKeys)
        {
            if (mainWindow.Resources.Contains(key))
            {
                Resources[key] = mainWindow.Resources[key];
            }
        }
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        Close();
    }

    private void Header_MouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is down, so the call is guarded.
        if (e.LeftButton ==
            System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Runs frames back to back on a thread-pool task until Closed cancels the token.
    /// </summary>
    private void StartRenderLoop()
    {
        _renderCancellation =
            new CancellationTokenSource();

        CancellationToken token =
            _renderCancellation.Token;

        _renderTask =
            Task.Run(() =>
            {
                // Counts frames so that the pass count is adjusted once every 30 frames rather
                // than every frame.
                int counter = 0;
                // Cancellation is checked only between frames, so a frame already started finishes
                // all its draws and its Present before the loop exits.
                while (!token.IsCancellationRequested)
                {
                    RenderFrame();

                    counter++;

                    if (counter >= 30)
                    {
                        AdjustWakeLoad();
                        counter = 0;
                    }
                }
            }, token);
    }

    /// <summary>
    /// Renders one frame: binds the target, clears it, uploads the constants, draws the gem
    /// `_wakePasses` times and presents.
    /// </summary>
    private void RenderFrame()
    {
        // Returns without drawing while any resource is null, which is the case after
        // GpuWakeWindow_Closed has cleared the fields.
        if (_context == null ||
            _renderTargetView == null ||
            _swapChain == null ||
            _vertexShader == null ||
            _pixelShader == null ||
            _sceneBuffer == null)
        {
            return;
        }

        // No depth-stencil view is bound, so no depth test takes place and each draw writes over
        // the previous one.
        _context.OMSetRenderTargets(
            _renderTargetView);

        _context.ClearRenderTargetView(
            _renderTargetView,
            new Color4(
                0.004f,
                0.010f,
                0.006f,
                1.0f));

        // The viewport matches the doubled back buffer size set in InitializeDirect3D; a 400×300
        // panel gives an 800×600 viewport.
        _context.RSSetViewport(
            new Viewport(
                0.0f,
                0.0f,
                _renderWidth * 2,
                _renderHeight * 2,
                0.0f,
                1.0f));

        // No input layout is needed because the vertex shader reads only SV_VertexID and receives
        // no vertex attributes.
        _context.IASetInputLayout(null);

        _context.IASetPrimitiveTopology(
            PrimitiveTopology.TriangleList);

        // Elapsed seconds since construction. The shaders drive rotation, bobbing, pulsing and the
        // moving reflection from this value.
        float time =
            (float)(DateTime.UtcNow - _renderStartTime).TotalSeconds;

        // Uses the unscaled size, which gives the same ratio as the doubled buffer; 400 by 300
        // gives 1.333. The vertex shader divides x by this value so that the gem is not stretched
        // horizontally.
        float aspect =
            (float)_renderWidth /
            Math.Max(1, _renderHeight);

        var constants =
            new SceneConstants
            {
                Time = time,
                Aspect = aspect,

                Padding1 = 0f,
                Padding2 = 0f,

                DeepColor = _deepColor,
                BaseColor = _baseColor,
                AccentColor = _accentColor,
                HighlightColor = _highlightColor
            };

        // The constants must be uploaded before the draws below, so that every pass in this frame
        // sees the same time and palette.
        _context.UpdateSubresource(
            ref constants,
            _sceneBuffer);

        // Both stages read slot b0: the vertex stage uses Time and Aspect, and the pixel stage
        // uses Time and the four colours.
        _context.VSSetConstantBuffer(
            0,
            _sceneBuffer);

        _context.PSSetConstantBuffer(
            0,
            _sceneBuffer);

        _context.VSSetShader(
            _vertexShader);

        _context.PSSetShader(
            _pixelShader);

        // Every pass redraws the same geometry with identical constants into the same target, so
        // the image equals a single draw while the GPU work grows linearly; 100 passes means 9,600
        // vertices per frame.
        for (int i = 0; i < _wakePasses; i++)
        {
            // 96 vertices form 32 triangles; vertexId / 3 picks the triangle and vertexId % 3 the
            // corner. Triangles 0–7 form the top crown, 8–23 the middle band (two per segment),
            // and 24–31 the bottom crown. For example, vertex 29 is triangle 9, corner 2, which is
            // band segment 0, side 1, and returns MiddleRing(1).
            _context.Draw(96, 0);
        }

        // A sync interval of 0 presents without waiting for vertical blank, so the loop produces
        // frames as fast as the GPU accepts them.
        _swapChain.Present(
            0,
            PresentFlags.None);

    }
    /// <summary>
    /// Stops the loop first and then releases the resources in roughly reverse order of creation.
    /// This also runs when the Loaded handler closes the window after a failed initialization.
    /// </summary>
    private void GpuWakeWindow_Closed(
        object? sender,
        EventArgs e)
    {
        _renderCancellation?.Cancel();

        try
        {
            // Waits at most 500 ms. Wait returns false on timeout, and throws an
            // AggregateException if the task faulted or was cancelled before it started; the catch
            // below absorbs that exception.
            _renderTask?.Wait(500);
        }
        catch
        {
            // Renderer może kończyć pracę razem z zamykanym oknem.
        }

        // Views, shaders and the buffer are released before the swap chain, the context and
        // finally the device that created them. Each field is set to null so that RenderFrame's
        // guard sees it missing.
        _sceneBuffer?.Dispose();
        _sceneBuffer = null;
        _pixelShader?.Dispose();
        _pixelShader = null;
        _vertexShader?.Dispose();
        _vertexShader = null;
        _renderTargetView?.Dispose();
        _renderTargetView = null;
        _swapChain?.Dispose();
        _swapChain = null;
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;

        _renderCancellation?.Dispose();
        _renderCancellation = null;
        _renderTask = null;

        // The panel is removed from the host before it is disposed, so the host never holds a
        // disposed child.
        if (_renderPanel != null)
        {
            GpuRenderHost.Child = null;
            _renderPanel.Dispose();
            _renderPanel = null;
        }
    }
}
