/*
 * Runs a timed, multi-scene GPU benchmark in a window. The constructor fixes which of six scenes
 * run and for how long; Start builds the Direct3D 11 device, swap chain, targets, states and
 * shaders, then starts a background thread that calls RenderFrame until the summed scene time has
 * elapsed or Stop is called. Scenes 1 to 4 are drawn without vertex buffers by one embedded HLSL
 * program whose entry points branch on the Scene and ScenePass fields of a 32-byte constant
 * buffer, which RenderFrame rewrites before each draw. Scenes 5 and 6 go to separate renderer
 * objects, which are built the first time they are needed while the stopwatch is paused. A single
 * stopwatch drives scene selection and per-scene time, and the render loop keeps the frame
 * counters and FPS figures that the public properties expose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;
using static Vortice.D3DCompiler.Compiler;

namespace CpuTool.Tools.GpuStress
{
    /// <summary>
    /// The render thread writes the counters, FPS values and preparation flags, and the property
    /// getters read them from other threads. Every Direct3D object created here is released in
    /// Dispose, and so are the two lazily created scene renderers.
    /// </summary>
    public class GpuBenchmarkDirect3DRunner : IDisposable
    {
        /// <summary>
        /// The single clock for the run: scene selection, per-scene time and frame deltas all read
        /// it. It is paused while the scene 5 or scene 6 renderer is being built, so preparation
        /// does not use up scene time.
        /// </summary>
        private readonly Stopwatch stopwatch = new();

        /// <summary>
        /// Target window for the swap chain; it is read only when InitializeDirect3D creates the
        /// swap chain.
        /// </summary>
        private readonly nint hwnd;
        /// <summary>
        /// Render size in pixels. It sizes the swap chain, every depth and MSAA target and the
        /// viewport, and it is sent as ResolutionX and ResolutionY, which the shaders divide by
        /// after clamping to at least 1.
        /// </summary>
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// Standard or Extreme. IsExtreme is derived from it and selects instance counts,
        /// subdivision counts, MSAA sample counts, the shader Mode constant and the flag passed to
        /// the scene 5 and 6 renderers.
        /// </summary>
        private readonly GpuStressLevel level;
        /// <summary>
        /// Sum of the selected scenes' durations, truncated to whole seconds. RenderFrame ends the
        /// run once the stopwatch reaches this value.
        /// </summary>
        private readonly int durationSeconds;
        /// <summary>
        /// Scene numbers from 1 to 6, distinct and in ascending order. After construction the array
        /// is never empty, and scenes play in array order.
        /// </summary>
        private readonly int[] selectedScenes;

        /// <summary>
        /// Length in seconds of scenes 1 to 6, indexed by scene number minus one. All six together
        /// add up to 70 seconds. Scene 4 also sends its own entry to the shader to time the tunnel
        /// acceleration.
        /// </summary>
        private static readonly double[] SceneDurations = { 10.0, 10.0, 10.0, 12.0, 16.0, 12.0 };

        /// <summary>
        /// Hardware device created in InitializeDirect3D. It is also handed to the scene 5 and
        /// scene 6 renderers, which create their own resources on it.
        /// </summary>
        private ID3D11Device device;
        /// <summary>
        /// Immediate context. All drawing and state changes go through it on the render thread, and
        /// the scene 5 and 6 renderers receive the same context.
        /// </summary>
        private ID3D11DeviceContext context;

        /// <summary>
        /// Two-buffer swap chain bound to the window; it is presented once per drawn frame with
        /// sync interval 0.
        /// </summary>
        private IDXGISwapChain1 swapChain;
        /// <summary>
        /// View onto swap-chain buffer 0. Scenes 1 to 3 and 6 draw into it directly, and scenes 4
        /// and 5 rebind it before resolving their MSAA image into the same buffer.
        /// </summary>
        private ID3D11RenderTargetView renderTargetView;

        /// <summary>
        /// Built from the VSMain entry point of ShaderSource; it serves scenes 1 to 4 and
        /// dispatches on the Scene constant.
        /// </summary>
        private ID3D11VertexShader vertexShader;
        /// <summary>
        /// Built from PSMain in the same source; it mirrors VSMain's dispatch, so the same Scene
        /// and ScenePass values choose matching vertex and pixel branches.
        /// </summary>
        private ID3D11PixelShader pixelShader;

        /// <summary>
        /// Compiled from the inline source in LoadComputeShader; RunComputePass runs it over the
        /// compute texture.
        /// </summary>
        private ID3D11ComputeShader computeShader;
        /// <summary>
        /// 1024 × 1024 texture of four 32-bit floats, written through computeUav and readable
        /// through computeSrv.
        /// </summary>
        private ID3D11Texture2D computeTexture;
        /// <summary>
        /// Write view bound to compute slot u0 only for the duration of a dispatch.
        /// </summary>
        private ID3D11UnorderedAccessView computeUav;
        /// <summary>
        /// Read-only view of the same texture, for sampling its contents in later passes.
        /// </summary>
        private ID3D11ShaderResourceView computeSrv;

        /// <summary>
        /// 32-byte buffer that mirrors BenchmarkBufferData. It is bound to register b0 of the
        /// vertex and pixel stages every frame, and to b0 of the compute stage in RunComputePass.
        /// </summary>
        private ID3D11Buffer benchmarkConstantBuffer;
        /// <summary>
        /// Trilinear sampler with clamped addressing on all three axes, built in
        /// CreateTextureSampler.
        /// </summary>
        private ID3D11SamplerState textureSampler;
        /// <summary>
        /// Rasterizer state bound at the start of every frame: solid fill and no culling, so
        /// triangles draw whichever way they wind. Depth clipping is off.
        /// </summary>
        private ID3D11RasterizerState rasterizerStateNoCull;
        /// <summary>
        /// Like rasterizerStateNoCull, but with depth clipping enabled. It is created in
        /// CreateRenderStates and released in Dispose.
        /// </summary>
        private ID3D11RasterizerState rasterizerStateScene5;
        /// <summary>
        /// Scene 5 renderer, null until the first scene 5 frame builds it. It draws into the MSAA
        /// targets.
        /// </summary>
        private GpuBenchmarkEnvironmentV2 environmentV2;
        /// <summary>
        /// Scene 6 renderer, null until the first scene 6 frame builds it. It also supplies
        /// MemoryScore.
        /// </summary>
        private GpuBenchmarkMemoryRenderer memoryRenderer;
        /// <summary>
        /// True while the scene 5 or scene 6 renderer is being built. It is volatile so that
        /// threads polling IsPreparing see the change, and RenderLoop does not count frames as
        /// benchmark frames while it is set.
        /// </summary>
        private volatile bool preparing;
        /// <summary>
        /// Status text shown while preparing; it is the empty string at all other times.
        /// </summary>
        private volatile string preparingText = "";
        /// <summary>
        /// Blending disabled. RenderFrame binds it at the start of every frame and again after each
        /// transparent pass.
        /// </summary>
        private ID3D11BlendState opaqueBlendState;
        /// <summary>
        /// Alpha-over blend state for backgrounds, glass crystals and particles; its equation is
        /// built in CreateGeometryDepthTarget.
        /// </summary>
        private ID3D11BlendState transparentBlendState;
        /// <summary>
        /// Depth test and depth writes both off. Background quads and transparent passes use it, so
        /// they always draw and leave the depth buffer unchanged for later geometry.
        /// </summary>
        private ID3D11DepthStencilState depthDisabledState;

        /// <summary>
        /// Single-sample 32-bit float depth buffer, the same size as the back buffer and bound with
        /// it.
        /// </summary>
        private ID3D11Texture2D geometryDepthTexture;
        /// <summary>
        /// Depth view bound alongside renderTargetView and cleared to 1.0 at the start of each
        /// frame.
        /// </summary>
        private ID3D11DepthStencilView geometryDepthView;
        /// <summary>
        /// LessEqual test with full depth writes; this is the default depth state for opaque draws.
        /// </summary>
        private ID3D11DepthStencilState geometryDepthState;

        /// <summary>
        /// Multisampled color target for scenes 4 and 5. It has the back buffer's size and format,
        /// and each frame its contents are resolved into backBufferTexture.
        /// </summary>
        private ID3D11Texture2D vehicleMsaaColorTexture;
        /// <summary>
        /// Render-target view of the multisampled color texture.
        /// </summary>
        private ID3D11RenderTargetView vehicleMsaaRenderTargetView;
        /// <summary>
        /// Multisampled depth texture created with the same sample count as the color texture, so
        /// the two can be bound together.
        /// </summary>
        private ID3D11Texture2D vehicleMsaaDepthTexture;
        /// <summary>
        /// Depth view used together with vehicleMsaaRenderTargetView.
        /// </summary>
        private ID3D11DepthStencilView vehicleMsaaDepthView;
        /// <summary>
        /// Swap-chain buffer 0, kept as a texture so that ResolveSubresource can write the MSAA
        /// results into it.
        /// </summary>
        private ID3D11Texture2D backBufferTexture;

        /// <summary>
        /// Background thread that runs RenderLoop; Stop and Dispose join it.
        /// </summary>
        private Thread renderThread;

        /// <summary>
        /// Counts every render-loop iteration since Start, including the first second,
        /// preparation-adjacent frames and scene 6.
        /// </summary>
        private long totalFrames;
        /// <summary>
        /// Counts only the frames that go into AverageFps and MaxFps: frames after the first second
        /// of the run, in scenes 1 to 5, while not preparing.
        /// </summary>
        private long benchmarkFrames;
        /// <summary>
        /// Sum of the deltas of counted frames only; it is the denominator of AverageFps.
        /// </summary>
        private double measuredBenchmarkSeconds;
        /// <summary>
        /// Number of consecutive frame times averaged to produce a MaxFps candidate.
        /// </summary>
        private const int MaxFpsWindowSize = 16;
        /// <summary>
        /// Ring buffer of the latest counted frame times, in seconds.
        /// </summary>
        private readonly double[] maxFpsFrameTimes = new double[MaxFpsWindowSize];
        /// <summary>
        /// Next slot to overwrite; it wraps modulo 16.
        /// </summary>
        private int maxFpsFrameTimeIndex;
        /// <summary>
        /// Number of valid entries in the ring. It stops at 16, and from then on every counted
        /// frame produces a MaxFps candidate.
        /// </summary>
        private int maxFpsFrameTimeCount;
        /// <summary>
        /// Stopwatch time of the previous RenderLoop iteration. After a preparation pause it is set
        /// to the current time, so the pause is not counted as one long frame.
        /// </summary>
        private double lastFpsTime;
        /// <summary>
        /// RenderFrame's own previous-frame time, kept apart from lastFpsTime and re-based after
        /// preparation in the same way.
        /// </summary>
        private double lastFrameTime;
        /// <summary>
        /// Highest single-frame rate seen by RenderFrame, reset in Start. It is a separate value
        /// from the MaxFps property, which RenderLoop computes from 16-frame windows.
        /// </summary>
        private double maxFps;

        /// <summary>
        /// True from Start until Stop, Dispose, the time limit or a failed scene 6 setup;
        /// RenderLoop exits once it reads false.
        /// </summary>
        private bool running;
        /// <summary>
        /// Lets Dispose do its work only once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// HLSL that LoadShaders compiles into VSMain and PSMain. It has no input layout: each
        /// scene splits SV_VertexID and SV_InstanceID into triangle, corner and cell indices, so
        /// the counts that RenderFrame passes to Draw must match the constants here. Scene 1 uses
        /// 14 or 20 subdivisions, scene 2 uses 593 or 1358 with 14 or 18 radial segments, and scene
        /// 4 uses 10×2200×90 or 12×3600×180 tunnel cells. Mode above 0.5 selects the Extreme
        /// constants, and negative ScenePass values select full-screen background quads. The
        /// cbuffer must keep BenchmarkBufferData's field order.
        /// </summary>
        private const string ShaderSource = """
cbuffer BenchmarkBuffer : register(b0)
{
    float Time;
    float ResolutionX;
    float ResolutionY;
    float Mode;

    float Scene;
    float ScenePass;
    float Padding0;
    float Padding1;
};

static const float TWO_PI = 6.28318530718;

struct VSOut
{
    float4 Position : SV_POSITION;
    float3 Normal   : NORMAL;
    float3 WorldPos : TEXCOORD0;
    float3 Color    : TEXCOORD1;
    float  Facet    : TEXCOORD2;
    float  Fog      : TEXCOORD3;
    float  Glass    : TEXCOORD4;
};

uint Hash32(uint x)
{
    x ^= x >> 16;
    x *= 0x7feb352du;
    x ^= x >> 15;
    x *= 0x846ca68bu;
    x ^= x >> 16;
    return x;
}

float Hash01(uint x)
{
    return
        (float)(Hash32(x) & 0x00ffffffu) /
        16777215.0;
}

float3 RotateX(float3 p, float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
        p.x,
        p.y * c - p.z * s,
        p.y * s + p.z * c);
}

float3 RotateY(float3 p, float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
         p.x * c + p.z * s,
         p.y,
        -p.x * s + p.z * c);
}

float3 RotateZ(float3 p, float a)
{
    float s = sin(a);
    float c = cos(a);

    return float3(
        p.x * c - p.y * s,
        p.x * s + p.y * c,
        p.z);
}

float RadiusVariation(uint index)
{
    float i = (float)index;

    return
        1.0 +
        sin(i * 2.37) * 0.055 +
        cos(i * 1.61) * 0.035;
}

float3 UpperRing(uint index)
{
    float angle =
        TWO_PI *
        ((float)index / 8.0);

    float radius =
        0.78 *
        RadiusVariation(index);

    return float3(
        cos(angle) * radius,
        0.43 + sin((float)index * 1.9) * 0.035,
        sin(angle) * radius);
}

float3 MiddleRing(uint index)
{
    float angle =
        TWO_PI *
        (((float)index + 0.5) / 8.0);

    float radius =
        1.03 *
        RadiusVariation(index + 11);

    return float3(
        cos(angle) * radius,
        -0.24 + cos((float)index * 1.55) * 0.045,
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
    if (triangleIndex < 8)
    {
        uint i = triangleIndex;
        uint next = (i + 1) % 8;

        if (corner == 0)
            return TopPoint();

        if (corner == 1)
            return UpperRing(i);

        return UpperRing(next);
    }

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
                return upperA;

            if (corner == 1)
                return middleA;

            return upperB;
        }

        if (corner == 0)
            return upperB;

        if (corner == 1)
            return middleA;

        return middleB;
    }

    uint bottomTriangle =
        triangleIndex - 24;

    uint bottomNext =
        (bottomTriangle + 1) % 8;

    if (corner == 0)
        return BottomPoint();

    if (corner == 1)
        return MiddleRing(bottomNext);

    return MiddleRing(bottomTriangle);
}

float3 InstancePosition(uint instanceId)
{
    uint h0 = Hash32(instanceId * 3u + 11u);
    uint h1 = Hash32(instanceId * 5u + 29u);
    uint h2 = Hash32(instanceId * 7u + 47u);

    float x =
        (Hash01(h0) * 2.0 - 1.0) * 20.0;

    float y =
        (Hash01(h1) * 2.0 - 1.0) * 11.0;

    // Infinite-looking stream toward the camera.
    float lane =
        frac(
            Hash01(h2) +
            Time * (0.014 + Hash01(h0 ^ h2) * 0.006));

    float z =
        5.0 +
        lane * 78.0;

    // Gentle spiral so the field is not a flat random cloud.
    float swirl =
        z * 0.085 +
        Time * 0.22;

    float2 xz =
        float2(x, y);

    float s = sin(swirl);
    float c = cos(swirl);

    float2 rotated =
        float2(
            xz.x * c - xz.y * s,
            xz.x * s + xz.y * c);

    return float3(
        rotated.x,
        rotated.y,
        z);
}

float3 Scene1SubdividedVertex(
    uint baseTriangleIndex,
    uint localTriangleIndex,
    uint corner)
{
    float3 A =
        GetTriangleVertex(
            baseTriangleIndex,
            0u);

    float3 B =
        GetTriangleVertex(
            baseTriangleIndex,
            1u);

    float3 C =
        GetTriangleVertex(
            baseTriangleIndex,
            2u);

    uint subdivision =
        Mode > 0.5
            ? 20u
            : 14u;

    uint row = 0u;
    uint remaining =
        localTriangleIndex;

    [unroll]
    for (uint r = 0u; r < subdivision; r++)
    {
        uint rowTriangleCount =
            2u *
            (subdivision - r) -
            1u;

        if (remaining < rowTriangleCount)
        {
            row = r;
            break;
        }

        remaining -=
            rowTriangleCount;
    }

    uint col =
        remaining / 2u;

    bool upper =
        (remaining % 2u) == 0u;

    float invN =
        1.0 /
        (float)subdivision;

    float2 uv;

    if (upper)
    {
        if (corner == 0u)
            uv = float2(
                (float)col * invN,
                (float)row * invN);
        else if (corner == 1u)
            uv = float2(
                (float)col * invN,
                (float)(row + 1u) * invN);
        else
            uv = float2(
                (float)(col + 1u) * invN,
                (float)row * invN);
    }
    else
    {
        if (corner == 0u)
            uv = float2(
                (float)(col + 1u) * invN,
                (float)row * invN);
        else if (corner == 1u)
            uv = float2(
                (float)col * invN,
                (float)(row + 1u) * invN);
        else
            uv = float2(
                (float)(col + 1u) * invN,
                (float)(row + 1u) * invN);
    }

    float u =
        uv.x;

    float v =
        uv.y;

    float w =
        1.0 -
        u -
        v;

    return
        A * w +
        B * u +
        C * v;
}

VSOut VSScene1(
    uint vertexId : SV_VertexID,
    uint instanceId : SV_InstanceID)
{
    VSOut output;

    // ScenePass < 0 = full-screen procedural vortex background.
    if (ScenePass < -0.5)
    {
        uint corner =
            vertexId % 6u;

        float2 quad =
            corner == 0u ? float2(-1.0, -1.0) :
            corner == 1u ? float2(-1.0,  1.0) :
            corner == 2u ? float2( 1.0,  1.0) :
            corner == 3u ? float2(-1.0, -1.0) :
            corner == 4u ? float2( 1.0,  1.0) :
                           float2( 1.0, -1.0);

        output.Position =
            float4(
                quad,
                0.999,
                1.0);

        output.Normal =
            float3(
                0.0,
                0.0,
                1.0);

        output.WorldPos =
            float3(
                quad,
                0.0);

        output.Color =
            float3(
                0.42,
                0.72,
                1.00);

        output.Facet = 0.0;
        output.Fog = 0.0;
        output.Glass = 1.0;

        return output;
    }

    uint submittedTriangle =
        vertexId / 3u;

    uint corner =
        vertexId % 3u;

    uint subdivision =
        Mode > 0.5
            ? 20u
            : 14u;

    uint trianglesPerBaseFace =
        subdivision *
        subdivision;

    uint baseTriangleIndex =
        submittedTriangle /
        trianglesPerBaseFace;

    uint localTriangleIndex =
        submittedTriangle %
        trianglesPerBaseFace;

    float3 p0 =
        Scene1SubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            0u);

    float3 p1 =
        Scene1SubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            1u);

    float3 p2 =
        Scene1SubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            2u);

    float3 p =
        Scene1SubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            corner);

    float3 normal =
        normalize(
            cross(
                p1 - p0,
                p2 - p0));

    float h0 =
        Hash01(instanceId * 17u + 3u);

    float h1 =
        Hash01(instanceId * 31u + 7u);

    float h2 =
        Hash01(instanceId * 47u + 13u);

    float scale =
        lerp(
            0.13,
            Mode > 0.5 ? 0.54 : 0.62,
            h0 * h0);

    p *= scale;

    float3 angle =
        float3(
            Time * (0.22 + h0 * 0.85) + h1 * TWO_PI,
            Time * (0.18 + h1 * 0.70) + h2 * TWO_PI,
            Time * (0.11 + h2 * 0.55) + h0 * TWO_PI);

    p = RotateX(p, angle.x);
    p = RotateY(p, angle.y);
    p = RotateZ(p, angle.z);

    normal = RotateX(normal, angle.x);
    normal = RotateY(normal, angle.y);
    normal = RotateZ(normal, angle.z);
    normal = normalize(normal);

    float3 world =
        p +
        InstancePosition(instanceId);

    // Camera drifts slightly to make the field feel alive.
    world.x +=
        sin(Time * 0.21) * 0.85;

    world.y +=
        cos(Time * 0.17) * 0.45;

    float aspect =
        ResolutionX /
        max(ResolutionY, 1.0);

    float focal =
        1.48;

    float invZ =
        focal /
        max(world.z, 0.15);

    float2 screen =
        float2(
            world.x * invZ / aspect,
            world.y * invZ);

    float depth =
        saturate(
            (world.z - 4.0) /
            60.0);

    output.Position =
        float4(
            screen,
            depth,
            1.0);

    output.Normal =
        normal;

    output.WorldPos =
        world;

    // RGB is selected per facet. Adjacent faces of one crystal
    // therefore receive visibly different colors.
    uint faceSeed =
        baseTriangleIndex * 131u +
        instanceId * 17u;

    uint rgbIndex =
        Hash32(faceSeed) % 6u;

    float3 faceColor =
        rgbIndex == 0u ? float3(1.00, 0.035, 0.020) :
        rgbIndex == 1u ? float3(0.025, 1.00, 0.055) :
        rgbIndex == 2u ? float3(0.025, 0.20, 1.00) :
        rgbIndex == 3u ? float3(0.00, 0.95, 1.00) :
        rgbIndex == 4u ? float3(1.00, 0.035, 0.82) :
                         float3(1.00, 0.82, 0.025);

    // Small per-instance variation prevents the field from looking tiled,
    // without turning the whole crystal into one tint.
    float variation =
        0.78 +
        Hash01(instanceId * 73u + baseTriangleIndex * 29u + 23u) *
        0.34;

    output.Color =
        faceColor * variation;

    output.Facet =
        (float)baseTriangleIndex;

    output.Fog =
        depth;

    output.Glass =
        ScenePass;

    return output;
}

float3 EvaluateLight(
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
            diffuse * diffuseStrength +
            specular * specularStrength
        );
}


// ============================================================
// RESOLUTION-SENSITIVE PIXEL WORKLOAD
// ============================================================
// This is intentionally resolution-independent in iteration count.
// The scaling comes naturally from the number of rasterized pixels:
// 1440p = 1.78x pixels, 4K = 4x, 8K = 16x vs 1080p.
//
// Keep the result visually subtle; the purpose is real per-pixel ALU,
// not an artificial score multiplier.
float3 ApplyResolutionPixelWorkload(
    float3 color,
    float4 svPosition,
    float3 normal,
    float3 worldPos)
{
    float2 uv =
        float2(
            svPosition.x / max(ResolutionX, 1.0),
            svPosition.y / max(ResolutionY, 1.0));

    float3 n =
        normalize(normal);

    float3 accumulator =
        float3(
            uv.x + 0.173,
            uv.y + 0.317,
            dot(n, float3(0.31, 0.57, 0.76)) + 0.411);

    // Same work per pixel in every resolution.
    // Standard and Extreme use the same resolution component;
    // their geometry complexity remains the mode differentiator.
    [unroll]
    for (int i = 0; i < 12; ++i)
    {
        float fi =
            (float)i + 1.0;

        float3 q =
            accumulator *
            float3(
                1.071,
                1.113,
                1.137) +
            float3(
                0.013 * fi,
                0.017 * fi,
                0.019 * fi);

        q +=
            worldPos *
            (0.0025 + fi * 0.00011);

        accumulator =
            frac(
                sin(q.yzx * 2.173 + q.zxy * 1.731) *
                43758.5453);

        accumulator =
            sqrt(
                saturate(
                    accumulator * 0.91 + 0.045));
    }

    // Tiny contribution prevents the compiler from eliminating the work,
    // while remaining visually imperceptible.
    float micro =
        dot(
            accumulator,
            float3(
                0.33331,
                0.33337,
                0.33332));

    color *=
        0.9995 +
        micro * 0.0010;

    return color;
}

float4 PSScene1(
    VSOut input) : SV_TARGET
{
    // Scene 1 procedural background vortex.
    if (ScenePass < -0.5)
    {
        float2 p =
            input.WorldPos.xy;

        float aspect =
            ResolutionX /
            max(
                ResolutionY,
                1.0);

        p.x *=
            aspect;

        // Make the vortex substantially larger than the visible frame.
        p *=
            0.72;

        float r =
            length(p);

        float angle =
            atan2(
                p.y,
                p.x);

        // Same rotational sense as the Scene 1 crystal system.
        float rotation =
            -Time * 0.22;

        angle +=
            rotation;

        // Several unequal spiral families. Frequencies, radial pitch and
        // phase are intentionally different so the arms do not look evenly spaced.
        float armsA =
            sin(
                angle * 10.0 -
                r * 17.0 +
                sin(angle * 2.0 + r * 4.0) * 0.34);

        float armsB =
            sin(
                angle * 14.0 -
                r * 23.5 +
                1.35 +
                sin(angle * 3.0 - r * 5.0) * 0.27);

        float armsC =
            sin(
                angle * 19.0 -
                r * 31.0 +
                2.75 +
                sin(angle * 4.0 + r * 3.0) * 0.22);

        float armsD =
            sin(
                angle * 25.0 -
                r * 39.0 +
                4.20 +
                sin(angle * 5.0 - r * 6.0) * 0.18);

        float armsE =
            sin(
                angle * 31.0 -
                r * 46.0 +
                5.35 +
                sin(angle * 6.0 + r * 4.5) * 0.15);

        float fineA =
            pow(
                saturate(
                    armsA * 0.5 +
                    0.5),
                8.0);

        float fineB =
            pow(
                saturate(
                    armsB * 0.5 +
                    0.5),
                11.0);

        float fineC =
            pow(
                saturate(
                    armsC * 0.5 +
                    0.5),
                14.0);

        float fineD =
            pow(
                saturate(
                    armsD * 0.5 +
                    0.5),
                18.0);

        float fineE =
            pow(
                saturate(
                    armsE * 0.5 +
                    0.5),
                20.0);

        float wobble =
            0.76 +
            0.16 *
            sin(
                angle * 4.0 +
                r * 11.0 -
                Time * 0.07) +
            0.08 *
            sin(
                angle * 9.0 -
                r * 7.0 +
                1.8);

        float spiral =
            (
                fineA * 0.42 +
                fineB * 0.29 +
                fineC * 0.21 +
                fineD * 0.14 +
                fineE * 0.095
            ) *
            wobble;

        float centerCut =
            smoothstep(
                0.12,
                0.34,
                r);

        float outerFade =
            1.0 -
            smoothstep(
                0.92,
                1.38,
                r);

        spiral *=
            centerCut *
            outerFade;

        float haze =
            exp(
                -r * 1.35) *
            centerCut *
            0.11;

        // Blue remains dominant. Green and violet appear only locally
        // along selected portions of the spiral arms.
        float3 deepBlue =
            float3(
                0.040,
                0.16,
                0.35);

        float3 iceBlue =
            float3(
                0.25,
                0.68,
                1.00);

        float3 blueGreen =
            float3(
                0.10,
                0.82,
                0.72);

        float3 blueViolet =
            float3(
                0.48,
                0.27,
                1.00);

        float3 nearWhite =
            float3(
                0.76,
                0.92,
                1.00);

        float greenPatch =
            pow(
                saturate(
                    sin(
                        angle * 3.0 -
                        r * 8.0 +
                        0.8) *
                    0.5 +
                    0.5),
                5.0) *
            spiral;

        float violetPatch =
            pow(
                saturate(
                    sin(
                        angle * 4.0 +
                        r * 6.5 +
                        2.1) *
                    0.5 +
                    0.5),
                6.0) *
            spiral;

        float brightDetail =
            pow(
                saturate(
                    spiral),
                2.25);

        float3 armColor =
            iceBlue;

        armColor =
            lerp(
                armColor,
                blueGreen,
                greenPatch * 0.34);

        armColor =
            lerp(
                armColor,
                blueViolet,
                violetPatch * 0.30);

        // Tiny deterministic star field behind the vortex.
        // Cells are small enough to read as points rather than particles.
        float2 starUv =
            input.WorldPos.xy *
            float2(
                aspect,
                1.0) *
            115.0;

        float2 starCell =
            floor(
                starUv);

        float2 starLocal =
            frac(
                starUv) -
            0.5;

        float starHash =
            frac(
                sin(
                    dot(
                        starCell,
                        float2(
                            127.1,
                            311.7))) *
                43758.5453);

        float starMask =
            step(
                0.955,
                starHash);

        float starPoint =
            1.0 -
            smoothstep(
                0.020,
                0.150,
                length(starLocal));

        // Irregular per-star twinkle.
        // Each star gets its own speed, phase, pulse shape and occasional dip,
        // so the field no longer brightens/dims in sync.
        float twinkleSpeedA =
            0.55 +
            starHash * 2.65;

        float twinkleSpeedB =
            0.28 +
            frac(starHash * 17.731) * 1.45;

        float phaseA =
            starHash * 47.0;

        float phaseB =
            frac(starHash * 91.137) * 63.0;

        float waveA =
            sin(
                Time * twinkleSpeedA +
                phaseA) *
            0.5 +
            0.5;

        float waveB =
            sin(
                Time * twinkleSpeedB +
                phaseB) *
            0.5 +
            0.5;

        float pulseA =
            pow(
                saturate(waveA),
                1.5 +
                frac(starHash * 13.17) * 4.0);

        float pulseB =
            pow(
                saturate(waveB),
                2.0 +
                frac(starHash * 7.91) * 5.0);

        // Some stars nearly disappear for a moment, others only shimmer lightly.
        float irregularMix =
            lerp(
                pulseA,
                pulseA * 0.68 + pulseB * 0.32,
                frac(starHash * 23.71));

        float temporalHashA =
            frac(
                sin(
                    dot(
                        starCell,
                        float2(
                            269.5,
                            183.3))) *
                43758.5453);

        float temporalHashB =
            frac(
                sin(
                    dot(
                        starCell,
                        float2(
                            419.2,
                            371.9))) *
                24634.6345);

        // Independent non-zero baseline: stars no longer vanish together.
        float minBrightness =
            0.42 +
            temporalHashA * 0.24;

        float independentPulse =
            0.5 +
            0.5 *
            sin(
                Time *
                    (
                        0.37 +
                        temporalHashA * 2.73) +
                temporalHashB * 71.0);

        independentPulse =
            pow(
                saturate(independentPulse),
                0.85 +
                temporalHashB * 3.2);

        float twinkle =
            lerp(
                minBrightness,
                0.92,
                irregularMix * 0.58 +
                independentPulse * 0.42);

        // Slightly dimmer overall than v5.
        float starStrength =
            starMask *
            starPoint *
            twinkle *
            0.98;

        float3 starColor =
            lerp(
                float3(
                    0.66,
                    0.84,
                    1.00),
                float3(
                    1.00,
                    1.00,
                    1.00),
                step(
                    0.991,
                    starHash));

        float3 vortexColor =
            starColor * starStrength * 0.88 +
            deepBlue * haze * 1.55 +
            armColor * spiral * 0.44 +
            nearWhite * brightDetail * 0.19;

        // Slightly stronger than v2, but still clearly a background layer.
        float alpha =
            saturate(
                starStrength * 0.51 +
                haze * 0.48 +
                spiral * 0.255 +
                brightDetail * 0.11);

        return float4(
            vortexColor,
            alpha);
    }

    float3 normal =
        normalize(input.Normal);

    float3 viewDirection =
        normalize(
            -input.WorldPos);

    // Three lights move independently. This makes individual facets
    // catch a sharp highlight as crystals rotate and fly past the camera.
    float3 keyDirection =
        normalize(
            float3(
                sin(Time * 0.73) * 0.72 - 0.25,
                0.72 + cos(Time * 0.41) * 0.22,
                -0.62));

    float3 fillDirection =
        normalize(
            float3(
                0.72 + cos(Time * 0.57) * 0.28,
                sin(Time * 0.66) * 0.62,
                -0.48));

    float3 rimDirection =
        normalize(
            float3(
                sin(Time * 0.39 + 2.1) * 0.55,
                -0.70,
                0.52 + cos(Time * 0.51) * 0.20));

    // Additional surface shading for Scene 1.
    // RGB per-face color remains intact, but the surfaces now have
    // visible light/dark depth instead of looking uniformly flat.
    float halfLambert =
        saturate(
            dot(
                normal,
                normalize(
                    float3(
                        -0.38,
                         0.72,
                        -0.58))) *
            0.5 +
            0.5);

    float topShade =
        saturate(
            normal.y *
            0.5 +
            0.5);

    float sideShade =
        saturate(
            abs(normal.x) *
            0.55 +
            abs(normal.z) *
            0.45);

    // Interpolated WorldPos gives a soft gradient inside each facet.
    float surfaceGradient =
        0.70 +
        saturate(
            sin(
                input.WorldPos.y * 1.65 +
                input.WorldPos.x * 0.62 +
                input.WorldPos.z * 0.31) *
            0.5 +
            0.5) *
        0.30;

    float surfaceShade =
        (
            0.40 +
            halfLambert * 0.38 +
            topShade * 0.12 +
            sideShade * 0.10
        ) *
        surfaceGradient;

    float3 color =
        input.Color *
        0.030 *
        surfaceShade;

    color +=
        input.Color *
        surfaceShade *
        EvaluateLight(
            normal,
            viewDirection,
            keyDirection,
            float3(1.0, 1.0, 1.0),
            0.82,
            2.45,
            96.0);

    color +=
        input.Color *
        surfaceShade *
        EvaluateLight(
            normal,
            viewDirection,
            fillDirection,
            float3(0.82, 0.92, 1.0),
            0.50,
            1.75,
            68.0);

    color +=
        input.Color *
        surfaceShade *
        EvaluateLight(
            normal,
            viewDirection,
            rimDirection,
            float3(1.0, 0.72, 0.52),
            0.32,
            2.10,
            128.0);

    float facing =
        saturate(
            abs(
                dot(
                    normal,
                    viewDirection)));

    // Hard bright edges. The last power term makes the highlight
    // narrow instead of washing the whole crystal in white.
    float edge =
        pow(
            saturate(1.0 - facing),
            2.15);

    float hardEdge =
        pow(
            saturate(edge),
            2.25);

    color +=
        lerp(
            input.Color * 1.55,
            float3(1.0, 1.0, 1.0),
            0.84) *
        hardEdge *
        3.60;

    // Sharp travelling reflection. Only some facets light up strongly
    // at a given moment.
    float facetPhase =
        input.Facet * 1.731 +
        input.WorldPos.x * 0.53 +
        input.WorldPos.y * 0.79 -
        Time * 2.35;

    float travellingFlash =
        pow(
            saturate(
                sin(facetPhase) *
                0.5 +
                0.5),
            18.0);

    float lightFacing =
        pow(
            saturate(
                dot(
                    normal,
                    -keyDirection)),
            7.0);

    float facetFlash =
        travellingFlash *
        lightFacing;

    color +=
        lerp(
            input.Color * 2.35,
            float3(1.0, 0.985, 0.94),
            0.72) *
        facetFlash *
        4.40;

    // Secondary razor-sharp reflection lobe. This is intentionally
    // almost white and narrow so only selected facets flare at once.
    float3 razorDir =
        normalize(
            float3(
                cos(Time * 0.91) * 0.72,
                sin(Time * 0.77) * 0.62,
                -0.58));

    float razor =
        pow(
            saturate(
                dot(
                    reflect(
                        razorDir,
                        normal),
                    viewDirection)),
            150.0);

    color +=
        float3(1.0, 0.995, 0.96) *
        razor *
        4.80;

    // Thin colored edge echo just under the white rim.
    float colorEdge =
        pow(
            saturate(1.0 - facing),
            5.5);

    color +=
        input.Color *
        colorEdge *
        1.35;

    // Additional micro-reflections deliberately add pixel-shader work.
    // Extreme executes more iterations, but both modes remain deterministic.
    int reflectionIterations =
        Mode > 0.5
            ? 18
            : 8;

    float3 microReflection =
        0.0;

    [loop]
    for (int i = 0; i < reflectionIterations; i++)
    {
        float fi =
            (float)i + 1.0;

        float wave =
            sin(
                input.WorldPos.x * (0.31 + fi * 0.047) +
                input.WorldPos.y * (0.43 + fi * 0.031) +
                input.WorldPos.z * (0.07 + fi * 0.011) +
                Time * (0.55 + fi * 0.029));

        float sparkle =
            pow(
                saturate(
                    wave * 0.5 + 0.5),
                8.0 + fmod(fi, 5.0) * 3.0);

        float directional =
            pow(
                saturate(
                    dot(
                        normal,
                        normalize(
                            float3(
                                sin(fi * 1.37),
                                cos(fi * 1.91),
                                -0.65)))),
                5.0);

        microReflection +=
            input.Color *
            sparkle *
            directional *
            (0.018 + fi * 0.0007);
    }

    color +=
        microReflection;

    float facetVariation =
        0.82 +
        frac(
            sin(
                input.Facet *
                37.173) *
            1437.31) *
        0.24;

    color *=
        facetVariation;

    float3 fogColor =
        float3(
            0.0025,
            0.0045,
            0.0100);

    color =
        lerp(
            color,
            fogColor,
            smoothstep(
                0.61,
                1.0,
                input.Fog));

    // Filmic-ish compression keeps the white facet flashes visible
    // without clipping all RGB information.
    color =
        color /
        (color + 0.58);

    color =
        pow(
            saturate(color),
            1.0 / 1.08);

    color =
        ApplyResolutionPixelWorkload(
            color,
            input.Position,
            normal,
            input.WorldPos);

    if (input.Glass > 0.5)
    {
        // Fully glass-like body: almost no base opacity.
        // The crystal becomes visible mostly where reflections,
        // edges and facet flashes are present.
        float highlightVisibility =
            saturate(
                hardEdge * 0.55 +
                facetFlash * 0.50 +
                razor * 0.72 +
                colorEdge * 0.22 +
                max(
                    color.r,
                    max(
                        color.g,
                        color.b)) *
                0.10);

        float glassAlpha =
            0.008 +
            highlightVisibility *
            0.34;

        return float4(
            color,
            saturate(glassAlpha));
    }

    return float4(
        color,
        1.0);
}

// ============================================================
// SCENE 2: LARGE GPU WAKE CRYSTAL
// Exact Wake crystal geometry, enlarged.
// PurpleChameleon palette/material copied from GPU Wake.
// ============================================================

float3 DenseCrystalUpperRing(
    uint index,
    uint radialSegments)
{
    float angle =
        TWO_PI *
        ((float)index /
         (float)radialSegments);

    float radius =
        0.78 *
        RadiusVariation(index);

    return float3(
        cos(angle) * radius,
        0.43 +
        sin((float)index * 1.9) *
        0.035,
        sin(angle) * radius);
}

float3 DenseCrystalMiddleRing(
    uint index,
    uint radialSegments)
{
    float angle =
        TWO_PI *
        (((float)index + 0.5) /
         (float)radialSegments);

    float radius =
        1.03 *
        RadiusVariation(
            index + 11u);

    return float3(
        cos(angle) * radius,
        -0.24 +
        cos((float)index * 1.55) *
        0.045,
        sin(angle) * radius);
}

float3 DenseCrystalBaseTriangle(
    uint triangleIndex,
    uint radialSegments,
    uint corner)
{
    // Original GPU Wake construction:
    // upper crown + middle belt + bottom crown.
    // Only radial segment count changes.
    if (triangleIndex < radialSegments)
    {
        uint i =
            triangleIndex;

        uint next =
            (i + 1u) %
            radialSegments;

        if (corner == 0u)
        {
            return float3(
                0.04,
                1.48,
                -0.03);
        }

        if (corner == 1u)
        {
            return DenseCrystalUpperRing(
                i,
                radialSegments);
        }

        return DenseCrystalUpperRing(
            next,
            radialSegments);
    }

    if (triangleIndex < radialSegments * 3u)
    {
        uint localTriangle =
            triangleIndex -
            radialSegments;

        uint segment =
            localTriangle / 2u;

        uint side =
            localTriangle % 2u;

        uint next =
            (segment + 1u) %
            radialSegments;

        float3 upperA =
            DenseCrystalUpperRing(
                segment,
                radialSegments);

        float3 upperB =
            DenseCrystalUpperRing(
                next,
                radialSegments);

        float3 middleA =
            DenseCrystalMiddleRing(
                segment,
                radialSegments);

        float3 middleB =
            DenseCrystalMiddleRing(
                next,
                radialSegments);

        if (side == 0u)
        {
            if (corner == 0u)
                return upperA;

            if (corner == 1u)
                return middleA;

            return upperB;
        }

        if (corner == 0u)
            return upperB;

        if (corner == 1u)
            return middleA;

        return middleB;
    }

    uint bottomTriangle =
        triangleIndex -
        radialSegments * 3u;

    uint bottomNext =
        (bottomTriangle + 1u) %
        radialSegments;

    if (corner == 0u)
    {
        return float3(
            -0.05,
            -1.42,
            0.04);
    }

    if (corner == 1u)
    {
        return DenseCrystalMiddleRing(
            bottomNext,
            radialSegments);
    }

    return DenseCrystalMiddleRing(
        bottomTriangle,
        radialSegments);
}

float3 WakeSubdividedVertex(
    uint baseTriangleIndex,
    uint localTriangleIndex,
    uint corner,
    uint subdivision,
    uint radialSegments)
{
    float3 A =
        DenseCrystalBaseTriangle(
            baseTriangleIndex,
            radialSegments,
            0u);

    float3 B =
        DenseCrystalBaseTriangle(
            baseTriangleIndex,
            radialSegments,
            1u);

    float3 C =
        DenseCrystalBaseTriangle(
            baseTriangleIndex,
            radialSegments,
            2u);

    // Subdivide each perfectly planar Wake face.
    // O(1) row lookup allows very high subdivision counts without
    // hundreds of shader-loop iterations per vertex.
    float n =
        (float)subdivision;

    float k =
        (float)localTriangleIndex;

    uint row =
        (uint)floor(
            n -
            sqrt(
                max(
                    n * n - k,
                    0.0)));

    row =
        min(
            row,
            subdivision - 1u);

    uint trianglesBeforeRow =
        row *
        (
            2u * subdivision -
            row
        );

    uint remaining =
        localTriangleIndex -
        trianglesBeforeRow;

    uint col =
        remaining / 2u;

    bool upper =
        (remaining % 2u) == 0u;

    float invN =
        1.0 /
        (float)subdivision;

    float2 uv;

    if (upper)
    {
        if (corner == 0u)
            uv = float2(
                (float)col * invN,
                (float)row * invN);
        else if (corner == 1u)
            uv = float2(
                (float)col * invN,
                (float)(row + 1u) * invN);
        else
            uv = float2(
                (float)(col + 1u) * invN,
                (float)row * invN);
    }
    else
    {
        if (corner == 0u)
            uv = float2(
                (float)(col + 1u) * invN,
                (float)row * invN);
        else if (corner == 1u)
            uv = float2(
                (float)col * invN,
                (float)(row + 1u) * invN);
        else
            uv = float2(
                (float)(col + 1u) * invN,
                (float)(row + 1u) * invN);
    }

    float u =
        uv.x;

    float v =
        uv.y;

    float w =
        1.0 -
        u -
        v;

    return
        A * w +
        B * u +
        C * v;
}

VSOut VSScene2(
    uint vertexId : SV_VertexID,
    uint instanceId : SV_InstanceID)
{
    VSOut output;

    if (ScenePass < -1.5)
    {
        uint corner =
            vertexId % 6u;

        float2 quad =
            corner == 0u ? float2(-1.0, -1.0) :
            corner == 1u ? float2(-1.0,  1.0) :
            corner == 2u ? float2( 1.0,  1.0) :
            corner == 3u ? float2(-1.0, -1.0) :
            corner == 4u ? float2( 1.0,  1.0) :
                           float2( 1.0, -1.0);

        output.Position =
            float4(
                quad,
                0.999,
                1.0);

        output.Normal = float3(0.0, 0.0, 1.0);
        output.WorldPos = float3(quad, 0.0);
        output.Color = float3(1.0, 1.0, 1.0);
        output.Facet = 0.0;
        output.Fog = 0.0;
        output.Glass = 1.0;

        return output;
    }

    // Standard splits the previous geometry budget across two shells.
    // Extreme keeps the full subdivision on all three shells.
    uint subdivision =
        Mode > 0.5
            ? 1358u
            : 593u;

    // More real crystal walls/facets: 14 radial segments in Standard,
    // 18 in Extreme (56 / 72 base triangles respectively).
    uint radialSegments =
        Mode > 0.5
            ? 18u
            : 14u;

    uint trianglesPerWakeFace =
        subdivision *
        subdivision;

    uint submittedTriangle =
        vertexId / 3u;

    uint corner =
        vertexId % 3u;

    uint baseTriangleIndex =
        submittedTriangle /
        trianglesPerWakeFace;

    uint localTriangleIndex =
        submittedTriangle %
        trianglesPerWakeFace;

    float3 p0 =
        WakeSubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            0u,
            subdivision,
            radialSegments);

    float3 p1 =
        WakeSubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            1u,
            subdivision,
            radialSegments);

    float3 p2 =
        WakeSubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            2u,
            subdivision,
            radialSegments);

    float3 p =
        WakeSubdividedVertex(
            baseTriangleIndex,
            localTriangleIndex,
            corner,
            subdivision,
            radialSegments);

    float3 normal =
        normalize(
            cross(
                p1 - p0,
                p2 - p0));

    // Nested Scene 2 crystals.
    // The outer shell is slightly smaller than before so it stays clear of
    // the bottom ESC caption. Inner shells preserve exactly the same geometry,
    // material and facet construction; only scale and rotation direction differ.
    float crystalScale =
        ScenePass > 1.5
            ? 0.672
            : (ScenePass > 0.5
                ? 1.176
                : 1.680);

    p *=
        crystalScale;

    // Outer: left. Middle: right. Inner (Extreme only): left.
    float rotationDirection =
        ScenePass > 0.5 && ScenePass < 1.5
            ? 1.0
            : -1.0;

    // Make the middle shell's opposite rotation clearly visible.
    float rotationSpeed =
        ScenePass > 0.5 && ScenePass < 1.5
            ? 0.145
            : 0.105;

    float rotationY =
        rotationDirection *
        Time *
        rotationSpeed;

    p =
        RotateY(
            p,
            rotationY);

    normal =
        normalize(
            RotateY(
                normal,
                rotationY));

    float aspect =
        ResolutionX /
        max(
            ResolutionY,
            1.0);

    float3 world =
        p +
        float3(
            0.0,
            0.0,
            6.55);

    float perspective =
        2.42 /
        max(
            world.z,
            0.25);

    output.Position =
        float4(
            world.x *
                perspective /
                aspect,
            world.y *
                perspective,
            saturate(
                (world.z - 2.5) /
                8.5),
            1.0);

    output.Normal =
        normal;

    output.WorldPos =
        p;

    // Scene 2: one uniform color for the whole crystal.
    // The color changes smoothly once per second through the same
    // RGB palette used by Scene 1.
    float cycleTime =
        Time;

    float stepIndex =
        floor(
            cycleTime);

    float blend =
        frac(
            cycleTime);

    // Smooth transition during the full one-second interval.
    blend =
        blend *
        blend *
        (3.0 - 2.0 * blend);

    uint colorAIndex =
        ((uint)stepIndex) %
        6u;

    uint colorBIndex =
        (colorAIndex + 1u) %
        6u;

    float3 colorA =
        colorAIndex == 0u ? float3(1.00, 0.035, 0.020) :
        colorAIndex == 1u ? float3(0.025, 1.00, 0.055) :
        colorAIndex == 2u ? float3(0.025, 0.20, 1.00) :
        colorAIndex == 3u ? float3(0.00, 0.95, 1.00) :
        colorAIndex == 4u ? float3(1.00, 0.035, 0.82) :
                            float3(1.00, 0.82, 0.025);

    float3 colorB =
        colorBIndex == 0u ? float3(1.00, 0.035, 0.020) :
        colorBIndex == 1u ? float3(0.025, 1.00, 0.055) :
        colorBIndex == 2u ? float3(0.025, 0.20, 1.00) :
        colorBIndex == 3u ? float3(0.00, 0.95, 1.00) :
        colorBIndex == 4u ? float3(1.00, 0.035, 0.82) :
                            float3(1.00, 0.82, 0.025);

    float3 uniformCrystalColor =
        lerp(
            colorA,
            colorB,
            blend);

    output.Color =
        uniformCrystalColor;

    // Keep the original Wake face id for consistent per-face response.
    output.Facet =
        (float)baseTriangleIndex;

    output.Fog =
        0.0;

    output.Glass =
        0.0;

    return output;
}

float3 Scene2CalculateWakeLight(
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

float4 PSScene2(
    VSOut input) : SV_TARGET
{
    if (ScenePass < -1.5)
    {
        float2 uv =
            input.WorldPos.xy;

        float aspect =
            ResolutionX /
            max(
                ResolutionY,
                1.0);

        uv.x *= aspect;

        float r =
            length(uv);

        // Rebuild exactly the same uniform color cycle used by the big crystal.
        // Tiny delayed response: the background follows the crystal color
        // just a fraction of a second later.
        float cycleTime =
            max(
                Time - 0.12,
                0.0);

        float stepIndex =
            floor(cycleTime);

        float blend =
            frac(cycleTime);

        blend =
            blend *
            blend *
            (3.0 - 2.0 * blend);

        uint colorAIndex =
            ((uint)stepIndex) %
            6u;

        uint colorBIndex =
            (colorAIndex + 1u) %
            6u;

        float3 colorA =
            colorAIndex == 0u ? float3(1.00, 0.035, 0.020) :
            colorAIndex == 1u ? float3(0.025, 1.00, 0.055) :
            colorAIndex == 2u ? float3(0.025, 0.20, 1.00) :
            colorAIndex == 3u ? float3(0.00, 0.95, 1.00) :
            colorAIndex == 4u ? float3(1.00, 0.035, 0.82) :
                                float3(1.00, 0.82, 0.025);

        float3 colorB =
            colorBIndex == 0u ? float3(1.00, 0.035, 0.020) :
            colorBIndex == 1u ? float3(0.025, 1.00, 0.055) :
            colorBIndex == 2u ? float3(0.025, 0.20, 1.00) :
            colorBIndex == 3u ? float3(0.00, 0.95, 1.00) :
            colorBIndex == 4u ? float3(1.00, 0.035, 0.82) :
                                float3(1.00, 0.82, 0.025);

        float3 crystalColor =
            lerp(
                colorA,
                colorB,
                blend);

        // Black edges, soft brighter area directly behind the crystal.
        float centerGlow =
            exp(
                -r * r * 1.12);

        float broadGlow =
            exp(
                -r * r * 0.32);

        float vignette =
            1.0 -
            smoothstep(
                0.70,
                1.64,
                r);

        float3 background =
            float3(
                0.0025,
                0.0035,
                0.0060);

        background +=
            crystalColor *
            centerGlow *
            0.095;

        background +=
            crystalColor *
            broadGlow *
            0.034;

        background *=
            0.34 +
            vignette * 0.66;

        return float4(
            background,
            1.0);
    }

    float3 normal =
        normalize(
            input.Normal);

    // Exact GPU Wake view direction.
    float3 viewDirection =
        normalize(
            float3(
                0.0,
                0.0,
                -1.0));

    // Exact GPU Wake light directions.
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

    // Scene 2 uses Scene 1 RGB facet color.
    // Only the material color changes; the lighting equations remain identical.
    float3 facetRgb =
        saturate(
            input.Color);

    float3 DeepColor =
        facetRgb *
        0.055;

    float3 BaseColor =
        facetRgb *
        0.20;

    float3 AccentColor =
        facetRgb;

    float3 HighlightColor =
        saturate(
            facetRgb * 1.35 +
            0.18);

    float3 keyLightColor =
        lerp(
            AccentColor,
            HighlightColor,
            0.48);

    float3 fillLightColor =
        lerp(
            BaseColor,
            AccentColor,
            0.38);

    float3 secondaryLightColor =
        lerp(
            AccentColor,
            HighlightColor,
            0.18);

    float3 keyLight =
        Scene2CalculateWakeLight(
            normal,
            viewDirection,
            keyLightDirection,
            keyLightColor,
            0.82,
            1.95,
            42.0);

    float3 fillLight =
        Scene2CalculateWakeLight(
            normal,
            viewDirection,
            fillLightDirection,
            fillLightColor,
            0.48,
            1.05,
            22.0);

    float3 secondaryLight =
        Scene2CalculateWakeLight(
            normal,
            viewDirection,
            rimLightDirection,
            secondaryLightColor,
            0.36,
            1.35,
            54.0);

    // Two additional moving light sources. They orbit slowly around the
    // crystal and reveal the extra facets without changing the base scene.
    float3 orbitLightDirectionA =
        normalize(float3(
            cos(Time * 0.73) * 0.82,
            0.34 + sin(Time * 0.41) * 0.28,
            -0.62 + sin(Time * 0.73) * 0.24));

    float3 orbitLightDirectionB =
        normalize(float3(
            sin(Time * 0.57 + 2.1) * 0.78,
            -0.48 + cos(Time * 0.36) * 0.22,
            -0.54 + cos(Time * 0.57 + 2.1) * 0.30));

    float3 orbitLightA =
        Scene2CalculateWakeLight(
            normal,
            viewDirection,
            orbitLightDirectionA,
            HighlightColor,
            0.28,
            0.92,
            68.0);

    float3 orbitLightB =
        Scene2CalculateWakeLight(
            normal,
            viewDirection,
            orbitLightDirectionB,
            AccentColor,
            0.22,
            0.78,
            58.0);

    // Exact Wake Fresnel.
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

    // Exact Wake environment response.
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

    // Travelling bottom-to-top reflection intentionally disabled.
    float movingReflection =
        0.0;

    // Exact Wake facet variation.
    float facetVariation =
        0.88 +
        frac(
            sin(
                input.Facet *
                37.173) *
            1437.31) *
        0.18;

    float environmentMix =
        upperEnvironment *
        0.58 +
        sideEnvironment *
        0.42;

    float3 color =
        lerp(
            DeepColor,
            BaseColor,
            0.35 +
            environmentMix *
            0.45);

    color +=
        keyLight;

    color +=
        fillLight;

    color +=
        secondaryLight;

    color +=
        orbitLightA;

    color +=
        orbitLightB;

    color +=
        AccentColor *
        fresnel *
        2.35;

    // No travelling reflection band.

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
        HighlightColor *
        sharpReflection *
        4.25;

    float pulse =
        0.975 +
        sin(Time * 1.45) *
        0.025;

    color *=
        pulse;

    color *=
        facetVariation;

    color =
        max(
            color,
            DeepColor *
            0.85);

    color =
        color /
        (color + 0.82);

    // No travelling reflection band.

    // Almost invisible glass: the surface itself contributes very little
    // opacity. Reflection / specular / edge response makes facets appear.
    float secondaryFlare =
        pow(
            saturate(
                dot(
                    normal,
                    normalize(
                        float3(
                            0.42,
                            -0.28,
                            -0.86)))),
            34.0);

    color +=
        lerp(
            AccentColor,
            HighlightColor,
            0.72) *
        secondaryFlare *
        3.35;

    color =
        ApplyResolutionPixelWorkload(
            color,
            input.Position,
            normal,
            input.WorldPos);

    float reflectivity =
        saturate(
            fresnel * 0.96 +
            sharpReflection * 1.00 +
            secondaryFlare * 0.82 +
            max(
                keyLight.r,
                max(
                    keyLight.g,
                    keyLight.b)) *
            0.28);

    float alpha =
        0.010 +
        reflectivity *
        0.36;

    return float4(
        color,
        saturate(alpha));
}

// ============================================================
// SCENE 3: PARTICLE TEST
// Cold white / night-blue energy sphere.
// ============================================================

VSOut VSScene3(
    uint vertexId : SV_VertexID,
    uint instanceId : SV_InstanceID)
{
    VSOut output;

    uint corner =
        vertexId % 6u;

    float2 quad =
        corner == 0u ? float2(-1.0, -1.0) :
        corner == 1u ? float2(-1.0,  1.0) :
        corner == 2u ? float2( 1.0,  1.0) :
        corner == 3u ? float2(-1.0, -1.0) :
        corner == 4u ? float2( 1.0,  1.0) :
                       float2( 1.0, -1.0);

    uint h0 =
        Hash32(
            instanceId * 747796405u +
            2891336453u);

    uint h1 =
        Hash32(
            h0 ^
            0x9E3779B9u);

    uint h2 =
        Hash32(
            h1 ^
            0x85EBCA6Bu);

    float u =
        Hash01(h0);

    float v =
        Hash01(h1);

    float w =
        Hash01(h2);

    // Uniform spherical distribution.
    float z =
        1.0 -
        2.0 * u;

    float phi =
        TWO_PI * v;

    float ring =
        sqrt(
            max(
                1.0 - z * z,
                0.0));

    float3 direction =
        float3(
            cos(phi) * ring,
            z,
            sin(phi) * ring);

    // Most particles live in a shell, with some inner energy layers.
    float shellBias =
        pow(
            w,
            0.28);

    float radius =
        lerp(
            0.42,
            2.55,
            shellBias);

    float orbitSpeed =
        0.13 +
        Hash01(h2 ^ h0) *
        0.22;

    float angle =
        Time *
        orbitSpeed *
        (
            Hash01(h1 ^ 0x1234567u) > 0.5
                ? 1.0
                : -1.0);

    float3 p =
        direction *
        radius;

    p =
        RotateY(
            p,
            angle);

    // Subtle internal latitude/spiral structure.
    // It stays attached to the sphere and makes the coherent rotation readable
    // without noticeably changing the outer spherical silhouette.
    float structurePhase =
        phi * 3.0 +
        direction.y * 8.0;

    float structureWave =
        sin(structurePhase) *
        0.5 +
        sin(phi * 5.0 - direction.y * 5.5) *
        0.5;

    float interiorMask =
        1.0 -
        smoothstep(
            2.05,
            2.48,
            radius);

    p *=
        1.0 +
        structureWave *
        0.032 *
        interiorMask;

    // Coherent rotation of the entire energy sphere.
    float sphereYaw =
        -Time * 0.245;

    float spherePitch =
        sin(Time * 0.13) *
        0.135;

    p =
        RotateY(
            p,
            sphereYaw);

    p =
        RotateX(
            p,
            spherePitch);

    // Slow internal drift/turbulence without changing the spherical silhouette.
    p.x +=
        sin(
            Time * 1.18 +
            direction.y * 8.0 +
            Hash01(h0) * 6.0) *
        0.052;

    p.y +=
        cos(
            Time * 1.03 +
            direction.x * 7.0 +
            Hash01(h1) * 5.0) *
        0.047;

    p.z +=
        sin(
            Time * 0.91 +
            direction.z * 9.0 +
            Hash01(h2) * 7.0) *
        0.041;

    // Keep Scene 3 unchanged apart from its overall visual size.
    // The previous 1.08 scale could extend beyond the viewport.
    p *=
        0.98;

    float depthFactor =
        saturate(
            (p.z + 2.55) /
            5.10);

    float particleSize =
        lerp(
            0.012,
            0.031,
            Hash01(h2 ^ 0xDEADBEEFu));

    if (Mode > 0.5)
    {
        particleSize *=
            0.90;
    }

    float aspect =
        ResolutionX /
        max(
            ResolutionY,
            1.0);

    float3 world =
        p +
        float3(
            0.0,
            0.0,
            7.0);

    float perspective =
        2.48 /
        max(
            world.z,
            0.25);

    float2 center =
        float2(
            world.x *
                perspective /
                aspect,
            world.y *
                perspective);

    float2 size =
        float2(
            particleSize /
                aspect,
            particleSize) *
        perspective *
        2.15;

    output.Position =
        float4(
            center +
            quad * size,
            saturate(
                (world.z - 3.5) /
                7.0),
            1.0);

    output.Normal =
        direction;

    // quad coordinates are stored for the radial particle PS.
    output.WorldPos =
        float3(
            quad,
            radius);

    float brightness =
        lerp(
            0.52,
            1.0,
            depthFactor);

    // Night-cold white with a slight ice-blue tint.
    float3 coldWhite =
        float3(
            0.84,
            0.91,
            1.00);

    float3 iceWhite =
        float3(
            0.96,
            0.985,
            1.00);

    float3 edgeBlue =
        float3(
            0.58,
            0.82,
            1.00);

    float edgeFactor =
        smoothstep(
            1.95,
            2.55,
            radius);

    float3 particleColor =
        lerp(
            coldWhite,
            iceWhite,
            Hash01(h0 ^ h2));

    particleColor =
        lerp(
            particleColor,
            edgeBlue,
            edgeFactor * 0.42);

    output.Color =
        particleColor *
        brightness;

    output.Facet =
        Hash01(h1 ^ h2);

    output.Fog =
        depthFactor;

    output.Glass =
        1.0;

    return output;
}

float4 PSScene3(
    VSOut input) : SV_TARGET
{
    float2 local =
        input.WorldPos.xy;

    float r2 =
        dot(
            local,
            local);

    if (r2 > 1.0)
        discard;

    float z =
        sqrt(
            max(
                1.0 - r2,
                0.0));

    float3 sphereNormal =
        normalize(
            float3(
                local.x,
                -local.y,
                z));

    float3 viewDir =
        float3(
            0.0,
            0.0,
            1.0);

    float3 keyDir =
        normalize(
            float3(
                -0.46,
                 0.66,
                 0.60));

    float diffuse =
        saturate(
            dot(
                sphereNormal,
                keyDir));

    float3 fillDir =
        normalize(
            float3(
                 0.58,
                -0.18,
                 0.48));

    float fill =
        saturate(
            dot(
                sphereNormal,
                fillDir));

    float3 reflected =
        reflect(
            -keyDir,
            sphereNormal);

    float specular =
        pow(
            saturate(
                dot(
                    reflected,
                    viewDir)),
            52.0);

    float fresnel =
        pow(
            1.0 -
            saturate(
                dot(
                    sphereNormal,
                    viewDir)),
            2.8);

    float3 baseColor =
        input.Color *
        (
            0.26 +
            diffuse * 0.58 +
            fill * 0.16
        );

    float3 color =
        baseColor;

    color +=
        float3(
            0.96,
            0.985,
            1.00) *
        specular *
        1.55;

    // Each small sphere now has its own subtle ice-blue rim aura.
    // The center stays solid; the blue appears mainly near the silhouette.
    float sphereAura =
        pow(
            saturate(
                1.0 - z),
            1.65);

    color +=
        float3(
            0.24,
            0.62,
            1.00) *
        sphereAura *
        0.62;

    // Existing resolution-sensitive workload.
    color =
        ApplyResolutionPixelWorkload(
            color,
            input.Position,
            sphereNormal,
            float3(
                input.WorldPos.xy,
                input.WorldPos.z));

    // Extra real per-pixel ALU to make Scene 3 moderately heavier
    // without increasing the visible number of spheres.
    float3 extraWork =
        color +
        sphereNormal * 0.137;

    [unroll]
    for (int i = 0; i < 16; ++i)
    {
        float fi =
            (float)i + 1.0;

        extraWork =
            frac(
                sin(
                    extraWork.yzx * 2.071 +
                    extraWork.zxy * 1.613 +
                    fi * 0.019) *
                43758.5453);

        extraWork =
            sqrt(
                saturate(
                    extraWork * 0.92 +
                    0.04));
    }

    float preserveWork =
        dot(
            extraWork,
            float3(
                0.33331,
                0.33337,
                0.33332));

    color *=
        0.9996 +
        preserveWork * 0.0008;

    return float4(
        saturate(color),
        1.0);
}


// ============================================================
// SCENE 4: ENERGY TUNNEL
// ============================================================
VSOut VSScene4(uint vertexId : SV_VertexID, uint instanceId : SV_InstanceID)
{
    VSOut output;

    uint sides = Mode > 0.5 ? 12u : 10u;
    uint rings = Mode > 0.5 ? 3600u : 2200u;
    uint subdiv = Mode > 0.5 ? 180u : 90u;

    uint tri = vertexId / 3u;
    uint corner = vertexId % 3u;
    uint cell = tri / 2u;
    uint triInCell = tri & 1u;
    uint subIndex = cell % subdiv;
    uint temp = cell / subdiv;
    uint ringIndex = temp % rings;
    uint sideIndex = (temp / rings) % sides;

    float u0 = (float)subIndex / (float)subdiv;
    float u1 = (float)(subIndex + 1u) / (float)subdiv;
    float a0 = TWO_PI * ((float)sideIndex / (float)sides);
    float a1 = TWO_PI * ((float)(sideIndex + 1u) / (float)sides);

    // Forward flight: geometry is born at the far end, approaches the
    // camera (Z decreases), grows rapidly in perspective, then wraps far away.
    // Start the wall very close to the camera so the viewport is always
    // fully enclosed by the tunnel instead of seeing outside the tube.
    float nearZ =
        0.62;

    float tunnelLength =
        120.0;

    float ringSpacing =
        tunnelLength /
        (float)rings;

    // Smooth forward acceleration.
    // First 1.0 s of Scene 4: no forward travel.
    // Then velocity rises continuously with a smoothstep curve.
    // Max speed is capped at 180, roughly half of the previous peak.
    float localSceneTime =
        max(
            ScenePass,
            0.0);

    float accelStart =
        1.0;

    float sceneDuration =
        max(
            Padding0,
            accelStart + 0.5);

    float accelDuration =
        max(
            sceneDuration - accelStart,
            0.5);

    float activeTime =
        max(
            localSceneTime - accelStart,
            0.0);

    float x =
        saturate(
            activeTime /
            accelDuration);

    float maxForwardSpeed =
        135.0;

    // Integral of smoothstep velocity:
    // v(x)=Vmax*(3x^2-2x^3)
    // s(x)=Vmax*T*(x^3-0.5x^4)
    float travel =
        maxForwardSpeed *
        accelDuration *
        (
            x * x * x -
            0.5 * x * x * x * x);

    // Safety if Scene 4 ever runs longer than its nominal slot.
    if (activeTime > accelDuration)
    {
        travel +=
            maxForwardSpeed *
            (
                activeTime -
                accelDuration);
    }

    float baseDistance =
        (float)ringIndex *
        ringSpacing;

    float wrappedDistance =
        fmod(
            baseDistance -
            travel +
            tunnelLength * 64.0,
            tunnelLength);

    float z0 =
        nearZ +
        wrappedDistance;

    float z1 =
        z0 +
        ringSpacing;

    float z = triInCell == 0u
        ? (corner < 2u ? z0 : z1)
        : (corner == 0u ? z0 : z1);

    float a = triInCell == 0u
        ? (corner == 0u ? lerp(a0,a1,u0) : lerp(a0,a1,u1))
        : (corner == 2u ? lerp(a0,a1,u0) : lerp(a0,a1,u1));

    float baseRadius =
        3.15;

    // One circumferential tile per side. Match its arc length along Z,
    // so the visible checker cells are approximately square.
    float tileLength =
        TWO_PI *
        baseRadius /
        (float)sides;

    // IMPORTANT: tile phase follows the travelling tunnel surface,
    // not camera-space Z. This makes the checker visibly rush toward
    // the camera instead of remaining depth-locked and merely vibrating.
    float travellingSurfaceZ =
        baseDistance;

    float tileV =
        frac(
            travellingSurfaceZ /
            tileLength);

    float sideU =
        saturate(
            (a - a0) /
            max(
                a1 - a0,
                0.0001));

    float edgeDistance =
        min(
            min(
                sideU,
                1.0 - sideU),
            min(
                tileV,
                1.0 - tileV));

    // Actual radial relief: recessed grout, beveled edge, raised plate.
    float raisedPlate =
        smoothstep(
            0.018,
            0.115,
            edgeDistance);

    float radius =
        baseRadius +
        raisedPlate * 0.105;

    // Camera stays fixed. The whole tunnel rotates clockwise
    // around its longitudinal axis.
    a +=
        -Time * 0.42;

    // The tunnel itself snakes through space. Two frequencies keep the
    // movement organic instead of looking like a simple circular wobble.
    // Straight tunnel: no snake / no centerline bending.
    float2 bend =
        float2(
            0.0,
            0.0);

    float3 world = float3(
        cos(a) * radius + bend.x,
        sin(a) * radius + bend.y,
        z);

    // Fixed camera at the center of the straight tunnel.
    float3 cameraWorld =
        world;

    float3 normal =
        normalize(
            float3(
                -cos(a),
                -sin(a),
                0.16));

    float aspect =
        ResolutionX /
        max(
            ResolutionY,
            1.0);

    float perspective =
        2.65 /
        max(
            cameraWorld.z,
            0.32);

    output.Position =
        float4(
            cameraWorld.x * perspective / aspect,
            cameraWorld.y * perspective,
            saturate((cameraWorld.z - 0.4) / 124.0),
            1.0);

    output.Normal = normal;
    output.WorldPos = world;

    float facetWave = 0.5 + 0.5 * sin(
        sideIndex * 1.73 + ringIndex * 0.31 + subIndex * 0.83);

    // True black/white checker blocks rather than alternating every
    // single micro-triangle.
    // Square-ish checker tiles, one touching the next.
    uint longitudinalBlock =
        (uint)floor(
            travellingSurfaceZ /
            tileLength);

    uint circumferentialBlock =
        sideIndex;

    uint checker =
        (
            longitudinalBlock +
            circumferentialBlock) &
        1u;

    float3 fixedWhite =
        float3(
            0.94,
            0.95,
            0.97);

    // Only the non-white checker color changes.
    // White remains constant throughout the entire scene.
    float colorPhase =
        fmod(
            Time / 1.35,
            6.0);

    float3 changingColor;

    if (colorPhase < 1.0)
    {
        // black -> red
        changingColor =
            lerp(
                float3(0.008, 0.008, 0.010),
                float3(0.82, 0.018, 0.012),
                colorPhase);
    }
    else if (colorPhase < 2.0)
    {
        // red -> blue
        changingColor =
            lerp(
                float3(0.82, 0.018, 0.012),
                float3(0.018, 0.16, 0.92),
                colorPhase - 1.0);
    }
    else if (colorPhase < 3.0)
    {
        // blue -> green
        changingColor =
            lerp(
                float3(0.018, 0.16, 0.92),
                float3(0.018, 0.78, 0.18),
                colorPhase - 2.0);
    }
    else if (colorPhase < 4.0)
    {
        // green -> violet
        changingColor =
            lerp(
                float3(0.018, 0.78, 0.18),
                float3(0.62, 0.055, 0.92),
                colorPhase - 3.0);
    }
    else if (colorPhase < 5.0)
    {
        // violet -> orange
        changingColor =
            lerp(
                float3(0.62, 0.055, 0.92),
                float3(0.95, 0.24, 0.018),
                colorPhase - 4.0);
    }
    else
    {
        // orange -> black, closing the loop smoothly
        changingColor =
            lerp(
                float3(0.95, 0.24, 0.018),
                float3(0.008, 0.008, 0.010),
                colorPhase - 5.0);
    }

    output.Color =
        checker == 0u
            ? fixedWhite
            : changingColor;

    // One brighter longitudinal stripe. Because it belongs to a fixed
    // tunnel side, it rotates around the camera together with the tunnel.
    float stripeMask =
        sideIndex == 0u
            ? 1.0
            : 0.0;

    output.Color =
        lerp(
            output.Color,
            saturate(
                output.Color * 1.28 +
                float3(
                    0.10,
                    0.10,
                    0.10)),
            stripeMask);

    // Scene 4 uses these two channels as tile-local UV.
    output.Facet =
        sideU;

    output.Glass =
        tileV;

    output.Fog =
        saturate(
            (world.z - 62.0) /
            62.0);

    return output;
}

float4 PSScene4(VSOut input) : SV_TARGET
{
    float3 n = normalize(input.Normal);
    float3 viewDir = normalize(-input.WorldPos);
    float3 lightDir = normalize(float3(-0.35, 0.42, -0.84));
    float diffuse = saturate(dot(n, lightDir));
    float3 halfDir = normalize(lightDir + viewDir);
    float specular = pow(saturate(dot(n, halfDir)), 38.0);
    float rim = pow(1.0 - saturate(dot(n, viewDir)), 2.6);

    float tileU =
        saturate(
            input.Facet);

    float tileV =
        saturate(
            input.Glass);

    float edgeDistance =
        min(
            min(
                tileU,
                1.0 - tileU),
            min(
                tileV,
                1.0 - tileV));

    // Pixel-width-aware transitions reduce distant checker/bevel shimmer.
    float edgeAa =
        max(
            fwidth(edgeDistance) * 1.35,
            0.0015);

    float plateMask =
        smoothstep(
            0.018 - edgeAa,
            0.105 + edgeAa,
            edgeDistance);

    float centerMask =
        smoothstep(
            0.105 - edgeAa,
            0.165 + edgeAa,
            edgeDistance);

    float bevelMask =
        saturate(
            plateMask -
            centerMask);

    float groutMask =
        1.0 -
        plateMask;

    float minChannel =
        min(
            input.Color.r,
            min(
                input.Color.g,
                input.Color.b));

    float isWhite =
        step(
            0.72,
            minChannel);

    float3 groutColor =
        float3(
            0.0045,
            0.0055,
            0.0075);

    // Multi-scale procedural surface detail. It affects only shading,
    // not the checker layout or tile geometry.
    float micro1 =
        sin(
            tileU * 122.0 +
            tileV * 41.0 +
            input.WorldPos.z * 0.095);

    float micro2 =
        cos(
            tileV * 103.0 -
            tileU * 33.0 +
            input.WorldPos.z * 0.061);

    float micro3 =
        sin(
            (tileU + tileV) * 181.0 +
            input.WorldPos.z * 0.043);

    // Fade high-frequency normal detail into the distance. MSAA handles
    // geometry edges; this prevents shader detail from shimmering beyond it.
    float microDetailFade =
        lerp(
            1.0,
            0.12,
            saturate(input.Fog));

    float2 microSlope =
        float2(
            micro1 * 0.050 +
            micro3 * 0.022,
            micro2 * 0.050 -
            micro3 * 0.018) *
        microDetailFade;

    float3 detailNormal =
        normalize(
            n +
            float3(
                microSlope.x,
                microSlope.y,
                0.0));

    float detailDiffuse =
        saturate(
            dot(
                detailNormal,
                lightDir));

    float3 detailHalfDir =
        normalize(
            lightDir +
            viewDir);

    float detailSpecular =
        pow(
            saturate(
                dot(
                    detailNormal,
                    detailHalfDir)),
            58.0);

    float bevelLight =
        saturate(
            detailDiffuse * 0.82 +
            rim * 0.48 +
            0.10);

    float3 bevelColor =
        input.Color *
        (
            0.30 +
            bevelLight * 0.78);

    float3 plateColor =
        input.Color *
        (
            0.46 +
            detailDiffuse * 0.46 +
            rim * 0.13);

    float3 color =
        groutColor * groutMask +
        bevelColor * bevelMask +
        plateColor * centerMask;

    // Stronger edge response on the raised bevel.
    float bevelRidge =
        pow(
            saturate(
                1.0 -
                abs(
                    edgeDistance - 0.11) *
                11.5),
            6.0);

    color +=
        float3(
            0.82,
            0.89,
            1.00) *
        bevelRidge *
        (
            0.055 +
            detailSpecular * 0.52);

    // Glossy reflection moving over the plate center.
    float reflectionSweep =
        pow(
            saturate(
                sin(
                    input.WorldPos.z * 0.31 -
                    Time * 1.85 +
                    tileU * 2.6) *
                0.5 +
                0.5),
            10.0);

    float reflectionSweep2 =
        pow(
            saturate(
                cos(
                    input.WorldPos.z * 0.19 +
                    Time * 1.12 -
                    tileV * 3.2) *
                0.5 +
                0.5),
            17.0);

    float plateSpecular =
        detailSpecular *
        (
            0.62 +
            isWhite * 0.72);

    float3 reflectionColor =
        lerp(
            float3(
                0.46,
                0.58,
                0.78),
            float3(
                1.00,
                1.00,
                1.00),
            isWhite);

    color +=
        reflectionColor *
        plateSpecular *
        centerMask *
        1.34;

    color +=
        reflectionColor *
        reflectionSweep *
        centerMask *
        0.20;

    color +=
        reflectionColor *
        reflectionSweep2 *
        centerMask *
        0.085;

    // Extra glossy clear-coat layer.
    float glossBand1 =
        pow(
            saturate(
                sin(
                    input.WorldPos.z * 0.47 -
                    Time * 2.35 +
                    tileU * 5.2) * 0.5 + 0.5),
            22.0);

    float glossBand2 =
        pow(
            saturate(
                cos(
                    input.WorldPos.z * 0.29 +
                    Time * 1.63 -
                    tileV * 4.6) * 0.5 + 0.5),
            26.0);

    float glossBand3 =
        pow(
            saturate(
                sin(
                    (tileU + tileV) * 7.4 +
                    input.WorldPos.z * 0.18 -
                    Time * 1.10) * 0.5 + 0.5),
            30.0);

    float glossEnergy =
        glossBand1 * 0.44 +
        glossBand2 * 0.34 +
        glossBand3 * 0.22;

    color +=
        reflectionColor *
        centerMask *
        glossEnergy *
        0.20;

    float clearCoat =
        pow(
            saturate(
                dot(
                    detailNormal,
                    detailHalfDir)),
            96.0);

    color +=
        float3(1.0, 1.0, 1.0) *
        clearCoat *
        centerMask *
        0.72;

    // Fresnel-like sheen near grazing angles.
    float surfaceFresnel =
        pow(
            1.0 -
            saturate(
                dot(
                    detailNormal,
                    viewDir)),
            3.2);

    color +=
        reflectionColor *
        surfaceFresnel *
        centerMask *
        0.12;

    // Very subtle center lift gives the tiles a thicker, polished look.
    float centerDepth =
        saturate(
            edgeDistance * 5.8);

    color *=
        0.91 +
        centerDepth * 0.11;

    color = ApplyResolutionPixelWorkload(
        color, input.Position, n, input.WorldPos);

    // Heavy per-pixel material evaluation for the tunnel.
    // This is intentionally real shader work: the result feeds visible
    // micro-reflection/clear-coat variation instead of being discarded.
    //
    // Resolution scaling remains natural: the same material is evaluated
    // for every rasterized pixel, so 1440p/4K/8K become progressively more
    // expensive through their pixel count.
    float3 w =
        color +
        n * 0.117 +
        input.WorldPos * 0.0031 +
        float3(tileU, tileV, edgeDistance) * 0.071;

    int tunnelIterations =
        Mode > 0.5
            ? 384
            : 192;

    float materialEnergy = 0.0;

    [loop]
    for (int i = 0; i < tunnelIterations; ++i)
    {
        float fi = (float)i + 1.0;

        float3 q =
            w.yzx * 1.913 +
            w.zxy * 1.477 +
            float3(
                tileU * 0.071,
                tileV * 0.083,
                input.WorldPos.z * 0.0017) +
            fi * 0.031;

        w =
            frac(
                sin(q) *
                43758.5453);

        w =
            sqrt(
                saturate(
                    w * 0.91 +
                    0.045));

        // Accumulate a real material signal throughout the evaluation.
        materialEnergy +=
            dot(
                w,
                float3(
                    0.299,
                    0.587,
                    0.114));
    }

    materialEnergy /=
        (float)tunnelIterations;

    // The expensive material evaluation subtly modulates the already
    // existing glossy tunnel surface, so its result genuinely participates
    // in the final rendered image.
    float microReflection =
        (materialEnergy - 0.5) *
        centerMask;

    color *=
        1.0 +
        microReflection * 0.018;

    color +=
        reflectionColor *
        centerMask *
        saturate(materialEnergy) *
        0.012;
    color *=
        1.0 -
        input.Fog * 0.22;

    return float4(saturate(color), 1.0);
}


// ============================================================
// SCENE 5 - ENVIRONMENT TEST / PROCEDURAL TERRAIN BASE
// ============================================================
float TerrainHeight(float2 p)
{
    float broad =
        sin(p.x * 0.041) * 3.3 +
        cos(p.y * 0.036) * 2.8 +
        sin((p.x + p.y) * 0.024) * 2.2;

    float ridgeA =
        pow(abs(sin(p.x * 0.061 + p.y * 0.019)), 2.7) * 3.8;

    float ridgeB =
        pow(abs(cos(p.x * 0.034 - p.y * 0.053)), 3.4) * 2.6;

    float medium =
        sin(p.x * 0.173 + p.y * 0.091) * 0.62 +
        cos(p.x * 0.137 - p.y * 0.219) * 0.48;

    float fine =
        sin(p.x * 0.51 + sin(p.y * 0.37) * 1.7) * 0.17 +
        cos(p.y * 0.59 - cos(p.x * 0.31) * 1.3) * 0.14;

    float valley =
        exp(-abs(p.x + sin(p.y * 0.025) * 5.0) * 0.050) * 5.7;

    float shoulders =
        saturate(abs(p.x) / 55.0);

    return
        broad +
        ridgeA * shoulders +
        ridgeB * shoulders * 0.72 +
        medium +
        fine -
        valley;
}


float Scene5Hash11(uint x)
{
    x ^= x >> 16;
    x *= 0x7feb352du;
    x ^= x >> 15;
    x *= 0x846ca68bu;
    x ^= x >> 16;

    return
        (float)(x & 0x00ffffffu) /
        16777215.0;
}

float2 Scene5Hash12(uint x)
{
    return
        float2(
            Scene5Hash11(
                x * 1664525u +
                1013904223u),
            Scene5Hash11(
                x * 22695477u +
                1u));
}

float3 Scene5CameraPosition()
{
    float localTime =
        max(
            ScenePass,
            0.0);

    // Geometry sub-passes use ScenePass 5/6 as markers.
    // Reconstruct actual Scene 5 time from global Time there.
    if (ScenePass >= 4.5)
    {
        localTime =
            max(
                Time - 42.0,
                0.0);
    }

    return
        float3(
            sin(localTime * 0.18) * 4.0,
            7.0 + sin(localTime * 0.24) * 0.7,
            -62.0 + localTime * 2.8);
}

float3 Scene5CameraForward(
    float3 cameraPos)
{
    float localTime =
        max(
            ScenePass,
            0.0);

    if (ScenePass >= 4.5)
    {
        localTime =
            max(
                Time - 42.0,
                0.0);
    }

    float3 target =
        cameraPos +
        float3(
            sin(localTime * 0.13) * 0.15,
            -0.055,
            1.0) *
        26.0;

    return
        normalize(
            target -
            cameraPos);
}

VSOut Scene5ProjectObject(
    float3 world,
    float3 normal,
    float3 color,
    float materialTag)
{
    VSOut output;

    float3 cameraPos =
        Scene5CameraPosition();

    float3 forward =
        Scene5CameraForward(
            cameraPos);

    float3 right =
        normalize(
            cross(
                float3(
                    0.0,
                    1.0,
                    0.0),
                forward));

    float3 up =
        cross(
            forward,
            right);

    float3 rel =
        world -
        cameraPos;

    float3 view =
        float3(
            dot(rel, right),
            dot(rel, up),
            dot(rel, forward));

    float aspect =
        ResolutionX /
        max(
            ResolutionY,
            1.0);

    float clipZ =
        view.z;

    output.Position =
        float4(
            view.x * 1.55 / aspect,
            view.y * 1.55,
            clipZ - 0.12,
            clipZ);

    output.Normal =
        normal;

    output.WorldPos =
        world;

    output.Color =
        color;

    output.Facet =
        materialTag;

    output.Fog =
        saturate(
            (view.z - 55.0) /
            85.0);

    output.Glass =
        materialTag;

    return output;
}


float Scene5RiverCenterX(float z)
{
    return
        sin(z * 0.043) * 7.5 +
        sin(z * 0.097 + 1.1) * 2.4;
}

float Scene5RiverWidth(float z)
{
    return
        2.6 +
        sin(z * 0.061 + 0.7) * 0.55 +
        sin(z * 0.137) * 0.22;
}

VSOut VSScene5(
    uint vertexId,
    uint instanceId)
{
    VSOut output;

    // --------------------------------------------------------
    // ScenePass 8 = hidden fallback terrain underlay.
    // --------------------------------------------------------
    if (ScenePass > 7.5 && ScenePass < 8.5)
    {
        uint resolution =
            Mode > 0.5
                ? 320u
                : 256u;

        uint triVertex =
            vertexId %
            6u;

        uint cell =
            vertexId /
            6u;

        uint cx =
            cell %
            resolution;

        uint cy =
            cell /
            resolution;

        uint ox =
            (
                triVertex == 1u ||
                triVertex == 2u ||
                triVertex == 4u
            )
                ? 1u
                : 0u;

        uint oy =
            (
                triVertex == 2u ||
                triVertex == 4u ||
                triVertex == 5u
            )
                ? 1u
                : 0u;

        float3 cameraPos =
            Scene5CameraPosition();

        float2 patchSize =
            float2(
                230.0,
                320.0);

        float2 cellSize =
            patchSize /
            (float)resolution;

        // Snap origin to the same global lattice. As the camera moves, old
        // vertices and new vertices occupy the same world-grid positions.
        float2 desiredMin =
            float2(
                cameraPos.x -
                patchSize.x * 0.5,
                cameraPos.z -
                78.0);

        float2 snappedMin =
            floor(
                desiredMin /
                cellSize) *
            cellSize;

        float2 grid =
            float2(
                (float)(cx + ox),
                (float)(cy + oy));

        float2 terrainXZ =
            snappedMin +
            grid *
            cellSize;

        float height =
            TerrainHeight(
                terrainXZ) -
            0.42;

        float3 world =
            float3(
                terrainXZ.x,
                height,
                terrainXZ.y);

        float3 forward =
            Scene5CameraForward(
                cameraPos);

        float3 right =
            normalize(
                cross(
                    float3(
                        0.0,
                        1.0,
                        0.0),
                    forward));

        float3 up =
            cross(
                forward,
                right);

        float3 rel =
            world -
            cameraPos;

        float3 view =
            float3(
                dot(rel, right),
                dot(rel, up),
                dot(rel, forward));

        float aspect =
            ResolutionX /
            max(
                ResolutionY,
                1.0);

        float fovScale =
            1.55;

        output.Position =
            float4(
                view.x * fovScale / aspect,
                view.y * fovScale,
                view.z - 0.12,
                view.z);

        float eps =
            max(
                cellSize.x,
                cellSize.y);

        float hL =
            TerrainHeight(
                terrainXZ +
                float2(
                    -eps,
                    0.0));

        float hR =
            TerrainHeight(
                terrainXZ +
                float2(
                     eps,
                    0.0));

        float hD =
            TerrainHeight(
                terrainXZ +
                float2(
                    0.0,
                    -eps));

        float hU =
            TerrainHeight(
                terrainXZ +
                float2(
                    0.0,
                     eps));

        output.Normal =
            normalize(
                float3(
                    hL - hR,
                    eps * 2.0,
                    hD - hU));

        output.WorldPos =
            world;

        output.Color =
            float3(
                0.025,
                0.080,
                0.020);

        output.Facet =
            0.0;

        output.Fog =
            saturate(
                (view.z - 55.0) /
                85.0);

        output.Glass =
            8.0;

        return output;
    }

    // --------------------------------------------------------
    // ScenePass 5 = natural grouped boulders.
    // Base shape: sphere mesh.
    // Then several directional scrapes flatten random parts of the sphere,
    // plus low-frequency radial deformation for non-repeating silhouettes.
    // --------------------------------------------------------
    if (ScenePass > 4.5 && ScenePass < 5.5)
    {
        uint rockIndex =
            instanceId;

        uint groupId =
            rockIndex %
            3u;

        uint localIndex =
            rockIndex /
            3u;

        float2 rnd0 =
            Scene5Hash12(
                localIndex * 17u +
                groupId * 101u +
                7u);

        float2 rnd1 =
            Scene5Hash12(
                localIndex * 31u +
                groupId * 211u +
                19u);

        float2 rnd2 =
            Scene5Hash12(
                localIndex * 53u +
                groupId * 307u +
                41u);

        float2 groupCenter;

        if (groupId == 0u)
        {
            groupCenter =
                float2(
                    -20.0,
                    -18.0);
        }
        else if (groupId == 1u)
        {
            groupCenter =
                float2(
                    22.0,
                    18.0);
        }
        else
        {
            groupCenter =
                float2(
                    -26.0,
                    55.0);
        }

        float groupRadius =
            groupId == 1u
                ? 12.0
                : 10.0;

        float radial =
            sqrt(
                rnd0.x) *
            groupRadius;

        float placementAngle =
            rnd0.y *
            TWO_PI;

        float2 terrainXZ =
            groupCenter +
            float2(
                cos(placementAngle),
                sin(placementAngle)) *
            radial;

        // Keep boulders away from the river channel.
        float riverCenter =
            Scene5RiverCenterX(
                terrainXZ.y);

        float riverWidth =
            Scene5RiverWidth(
                terrainXZ.y);

        float riverDistance =
            abs(
                terrainXZ.x -
                riverCenter);

        if (riverDistance < riverWidth + 1.8)
        {
            terrainXZ.x +=
                sign(
                    terrainXZ.x -
                    riverCenter +
                    0.001) *
                (
                    riverWidth +
                    2.1 -
                    riverDistance);
        }

        float baseY =
            TerrainHeight(
                terrainXZ);

        uint lonSegments =
            18u;

        uint latSegments =
            12u;

        uint triVertex =
            vertexId %
            6u;

        uint cell =
            vertexId /
            6u;

        uint lon =
            cell %
            lonSegments;

        uint lat =
            cell /
            lonSegments;

        uint ox =
            (
                triVertex == 1u ||
                triVertex == 2u ||
                triVertex == 4u
            )
                ? 1u
                : 0u;

        uint oy =
            (
                triVertex == 2u ||
                triVertex == 4u ||
                triVertex == 5u
            )
                ? 1u
                : 0u;

        float u =
            (float)(lon + ox) /
            (float)lonSegments;

        float v =
            (float)(lat + oy) /
            (float)latSegments;

        float theta =
            u *
            TWO_PI;

        float phi =
            (
                v -
                0.5
            ) *
            3.14159265;

        float3 local =
            float3(
                cos(phi) * cos(theta),
                sin(phi),
                cos(phi) * sin(theta));

        // Multi-frequency radial deformation.
        float deformation =
            1.0 +
            sin(
                theta * 3.0 +
                rnd1.x * 7.0) *
            0.075 +
            sin(
                phi * 5.0 +
                rnd1.y * 9.0) *
            0.055 +
            sin(
                theta * 7.0 +
                phi * 4.0 +
                rnd2.x * 11.0) *
            0.035;

        local *=
            deformation;

        // Scrape several sphere regions into flatter rock faces.
        float3 scrape0 =
            normalize(
                float3(
                    rnd1.x * 2.0 - 1.0,
                    0.25,
                    rnd1.y * 2.0 - 1.0));

        float3 scrape1 =
            normalize(
                float3(
                    rnd2.y * 2.0 - 1.0,
                    0.62,
                    rnd2.x * 2.0 - 1.0));

        float3 scrape2 =
            normalize(
                float3(
                    -(rnd1.y * 2.0 - 1.0),
                    -0.12,
                    rnd2.y * 2.0 - 1.0));

        float d0 =
            dot(
                local,
                scrape0);

        float d1 =
            dot(
                local,
                scrape1);

        float d2 =
            dot(
                local,
                scrape2);

        float cut0 =
            lerp(
                0.68,
                0.86,
                rnd2.x);

        float cut1 =
            lerp(
                0.64,
                0.83,
                rnd1.x);

        float cut2 =
            lerp(
                0.70,
                0.88,
                rnd0.y);

        if (d0 > cut0)
        {
            local -=
                scrape0 *
                (
                    d0 -
                    cut0
                ) *
                0.92;
        }

        if (d1 > cut1)
        {
            local -=
                scrape1 *
                (
                    d1 -
                    cut1
                ) *
                0.88;
        }

        if (d2 > cut2)
        {
            local -=
                scrape2 *
                (
                    d2 -
                    cut2
                ) *
                0.84;
        }

        // Flatten underside so rocks sit on the terrain.
        local.y =
            max(
                local.y,
                -0.62);

        float scale =
            lerp(
                0.30,
                1.75,
                rnd0.x *
                rnd0.x);

        float3 axisScale =
            float3(
                lerp(
                    0.72,
                    1.42,
                    rnd1.x),
                lerp(
                    0.62,
                    1.23,
                    rnd2.y),
                lerp(
                    0.76,
                    1.48,
                    rnd1.y));

        local *=
            axisScale *
            scale;

        // Rotate each boulder around Y.
        float rot =
            rnd2.x *
            TWO_PI;

        float ca =
            cos(rot);

        float sa =
            sin(rot);

        local.xz =
            float2(
                local.x * ca -
                local.z * sa,
                local.x * sa +
                local.z * ca);

        float3 world =
            float3(
                terrainXZ.x,
                baseY + scale * 0.40,
                terrainXZ.y) +
            local;

        float3 normal =
            normalize(
                float3(
                    local.x /
                    max(axisScale.x, 0.01),
                    local.y /
                    max(axisScale.y, 0.01),
                    local.z /
                    max(axisScale.z, 0.01)));

        float rockTone =
            lerp(
                0.18,
                0.42,
                rnd1.x);

        float warmCool =
            rnd2.y;

        float3 color =
            lerp(
                float3(
                    rockTone * 0.88,
                    rockTone * 0.84,
                    rockTone * 0.78),
                float3(
                    rockTone * 0.86,
                    rockTone * 0.91,
                    rockTone * 0.94),
                warmCool);

        return
            Scene5ProjectObject(
                world,
                normal,
                color,
                5.0);
    }

    // --------------------------------------------------------
    // ScenePass 6 = real grass clumps (3 crossed quads).
    // --------------------------------------------------------
    if (ScenePass > 5.5 && ScenePass < 6.5)
    {
        float2 rnd =
            Scene5Hash12(
                instanceId +
                701u);

        float2 rnd2 =
            Scene5Hash12(
                instanceId *
                13u +
                971u);

        float2 terrainXZ =
            float2(
                lerp(
                    -84.0,
                    84.0,
                    rnd.x),
                lerp(
                    -110.0,
                    250.0,
                    rnd.y));

        float baseY =
            TerrainHeight(
                terrainXZ);

        float grassRiverCenter =
            Scene5RiverCenterX(
                terrainXZ.y);

        float grassRiverWidth =
            Scene5RiverWidth(
                terrainXZ.y);

        if (abs(
                terrainXZ.x -
                grassRiverCenter) <
            grassRiverWidth + 1.15)
        {
            baseY -=
                100.0;
        }

        // Avoid grass on the highest / rockiest terrain.
        float hL =
            TerrainHeight(
                terrainXZ +
                float2(
                    -0.18,
                    0.0));

        float hR =
            TerrainHeight(
                terrainXZ +
                float2(
                     0.18,
                    0.0));

        float hD =
            TerrainHeight(
                terrainXZ +
                float2(
                    0.0,
                    -0.18));

        float hU =
            TerrainHeight(
                terrainXZ +
                float2(
                    0.0,
                     0.18));

        float slopeEstimate =
            abs(hR - hL) +
            abs(hU - hD);

        if (slopeEstimate > 0.55)
        {
            // Collapse steep-slope clumps below the terrain.
            baseY -=
                100.0;
        }

        uint quad =
            vertexId /
            6u;

        uint corner =
            vertexId %
            6u;

        float2 uv;

        if (corner == 0u)
            uv = float2(0.0, 0.0);
        else if (corner == 1u)
            uv = float2(0.0, 1.0);
        else if (corner == 2u)
            uv = float2(1.0, 1.0);
        else if (corner == 3u)
            uv = float2(0.0, 0.0);
        else if (corner == 4u)
            uv = float2(1.0, 1.0);
        else
            uv = float2(1.0, 0.0);

        float angle =
            rnd2.x *
            TWO_PI +
            (float)quad *
            (TWO_PI / 3.0);

        float3 right =
            float3(
                cos(angle),
                0.0,
                sin(angle));

        float width =
            lerp(
                0.045,
                0.12,
                rnd2.y);

        float height =
            lerp(
                0.24,
                0.78,
                Scene5Hash11(
                    instanceId * 17u +
                    37u));

        float side =
            (uv.x - 0.5) *
            width;

        // Slight wind bend near the top.
        float bend =
            uv.y *
            uv.y *
            (
                sin(
                    Time * 1.7 +
                    terrainXZ.x * 0.16 +
                    terrainXZ.y * 0.11) *
                0.055
            );

        float3 world =
            float3(
                terrainXZ.x,
                baseY + 0.015,
                terrainXZ.y) +
            right *
            side +
            float3(
                bend,
                uv.y *
                height,
                bend * 0.35);

        float3 normal =
            normalize(
                cross(
                    float3(
                        0.0,
                        1.0,
                        0.0),
                    right));

        float shade =
            0.62 +
            Scene5Hash11(
                instanceId * 23u +
                53u) *
            0.38;

        float3 color =
            lerp(
                float3(
                    0.018,
                    0.085,
                    0.012),
                float3(
                    0.105,
                    0.285,
                    0.042),
                shade);

        return
            Scene5ProjectObject(
                world,
                normal,
                color,
                6.0);
    }

    // --------------------------------------------------------
    // ScenePass 7 = meandering river ribbon.
    // --------------------------------------------------------
    if (ScenePass > 6.5 && ScenePass < 7.5)
    {
        uint segmentCount =
            Mode > 0.5
                ? 900u
                : 640u;

        uint triVertex =
            vertexId %
            6u;

        uint segment =
            vertexId /
            6u;

        uint oz =
            (
                triVertex == 1u ||
                triVertex == 2u ||
                triVertex == 4u
            )
                ? 1u
                : 0u;

        uint os =
            (
                triVertex == 2u ||
                triVertex == 4u ||
                triVertex == 5u
            )
                ? 1u
                : 0u;

        float z0 =
            lerp(
                -96.0,
                188.0,
                (float)(segment + oz) /
                (float)segmentCount);

        float centerX =
            Scene5RiverCenterX(
                z0);

        float width =
            Scene5RiverWidth(
                z0);

        float side =
            os == 0u
                ? -1.0
                : 1.0;

        float2 terrainXZ =
            float2(
                centerX +
                side * width,
                z0);

        // River follows the center of the valley but remains locally smooth.
        float centerY =
            TerrainHeight(
                float2(
                    centerX,
                    z0));

        float waterY =
            centerY +
            0.16;

        float3 world =
            float3(
                terrainXZ.x,
                waterY,
                terrainXZ.y);

        float3 normal =
            float3(
                0.0,
                1.0,
                0.0);

        return
            Scene5ProjectObject(
                world,
                normal,
                float3(
                    0.055,
                    0.22,
                    0.28),
                7.0);
    }

    if (instanceId == 1u)
    {
        float2 p;

        if (vertexId == 0u)
            p = float2(-1.0, -1.0);
        else if (vertexId == 1u)
            p = float2(-1.0, 3.0);
        else
            p = float2(3.0, -1.0);

        output.Position = float4(p, 0.9999, 1.0);
        output.WorldPos = float3(p.x, p.y, 9999.0);
        output.Normal = float3(0.0, 1.0, 0.0);
        output.Color = float3(0.0, 0.0, 0.0);
        output.Facet = -10.0;
        output.Fog = 0.0;
        output.Glass = 0.0;
        return output;
    }

    uint resolution =
        Mode > 0.5 ? 2200u : 1600u;

    uint triVertex =
        vertexId % 6u;

    uint cell =
        vertexId / 6u;

    uint cx =
        cell % resolution;

    uint cy =
        cell / resolution;

    uint ox =
        (triVertex == 1u || triVertex == 2u || triVertex == 4u)
            ? 1u : 0u;

    uint oy =
        (triVertex == 2u || triVertex == 4u || triVertex == 5u)
            ? 1u : 0u;

    float2 grid =
        float2(
            (float)(cx + ox),
            (float)(cy + oy)) /
        (float)resolution;

    // Large landscape extending well beyond the camera view.
    // Keep the camera inside the terrain for the entire Scene 5 flight.
    // We extend both forward and backward instead of altering clip-space
    // positions of individual vertices.
    float2 terrainXZ =
        float2(
            (grid.x - 0.5) * 220.0,
            -110.0 + grid.y * 360.0);

    float height =
        TerrainHeight(terrainXZ);

    float3 world =
        float3(
            terrainXZ.x,
            height,
            terrainXZ.y);

    // Camera flies slowly forward through the valley.
    float localTime =
        max(ScenePass, 0.0);

    float3 cameraPos =
        float3(
            sin(localTime * 0.18) * 4.0,
            7.0 + sin(localTime * 0.24) * 0.7,
            -62.0 + localTime * 2.8);

    float3 target =
        cameraPos +
        float3(
            sin(localTime * 0.13) * 0.15,
            -0.055,
            1.0) *
        26.0;

    float3 forward =
        normalize(target - cameraPos);

    float3 right =
        normalize(
            cross(
                float3(0.0, 1.0, 0.0),
                forward));

    float3 up =
        cross(
            forward,
            right);

    float3 rel =
        world - cameraPos;

    float3 view =
        float3(
            dot(rel, right),
            dot(rel, up),
            dot(rel, forward));

    float aspect =
        ResolutionX /
        max(ResolutionY, 1.0);

    float fovScale =
        1.55;

    float clipZ =
        view.z;

    output.Position =
        float4(
            view.x * fovScale / aspect,
            view.y * fovScale,
            clipZ - 0.12,
            clipZ);

    float eps = 0.28;

    float hL =
        TerrainHeight(terrainXZ + float2(-eps, 0.0));

    float hR =
        TerrainHeight(terrainXZ + float2( eps, 0.0));

    float hD =
        TerrainHeight(terrainXZ + float2(0.0, -eps));

    float hU =
        TerrainHeight(terrainXZ + float2(0.0,  eps));

    output.Normal =
        normalize(
            float3(
                hL - hR,
                eps * 2.0,
                hD - hU));

    output.WorldPos = world;

    float slope =
        1.0 -
        saturate(output.Normal.y);

    float altitude =
        saturate((height + 5.0) / 12.0);

    float3 grass =
        float3(0.075, 0.22, 0.055);

    float3 earth =
        float3(0.22, 0.16, 0.085);

    float3 rock =
        float3(0.28, 0.30, 0.29);

    float3 base =
        lerp(grass, earth, saturate(slope * 2.2));

    base =
        lerp(
            base,
            rock,
            saturate(
                slope * 1.7 +
                altitude * 0.35));

    output.Color = base;
    output.Facet = slope;
    output.Fog = saturate((view.z - 55.0) / 85.0);
    output.Glass = 0.0;

    return output;
}


float Scene5Hash21(float2 p)
{
    p =
        frac(
            p *
            float2(
                123.34,
                456.21));

    p +=
        dot(
            p,
            p + 45.32);

    return
        frac(
            p.x * p.y);
}

float Scene5Noise2D(float2 p)
{
    float2 i =
        floor(p);

    float2 f =
        frac(p);

    // Quintic interpolation removes visible cell boundaries.
    f =
        f * f * f *
        (
            f *
            (
                f * 6.0 - 15.0
            ) +
            10.0
        );

    float a =
        Scene5Hash21(
            i +
            float2(
                0.0,
                0.0));

    float b =
        Scene5Hash21(
            i +
            float2(
                1.0,
                0.0));

    float c =
        Scene5Hash21(
            i +
            float2(
                0.0,
                1.0));

    float d =
        Scene5Hash21(
            i +
            float2(
                1.0,
                1.0));

    return
        lerp(
            lerp(
                a,
                b,
                f.x),
            lerp(
                c,
                d,
                f.x),
            f.y);
}

float Scene5Fbm(float2 p)
{
    float value =
        0.0;

    float amplitude =
        0.5;

    float2x2 rot =
        float2x2(
             0.80,  0.60,
            -0.60,  0.80);

    [unroll]
    for (int i = 0; i < 6; ++i)
    {
        value +=
            Scene5Noise2D(p) *
            amplitude;

        p =
            mul(
                rot,
                p * 2.03 +
                float2(
                    17.13,
                    -9.71));

        amplitude *=
            0.5;
    }

    return value;
}

float Scene5RidgedFbm(float2 p)
{
    float value =
        0.0;

    float amplitude =
        0.55;

    float2x2 rot =
        float2x2(
             0.73,  0.68,
            -0.68,  0.73);

    [unroll]
    for (int i = 0; i < 5; ++i)
    {
        float n =
            Scene5Noise2D(p);

        n =
            1.0 -
            abs(
                n * 2.0 -
                1.0);

        value +=
            n * n *
            amplitude;

        p =
            mul(
                rot,
                p * 2.11 +
                float2(
                    -11.4,
                    13.8));

        amplitude *=
            0.52;
    }

    return value;
}


float3 Scene5TriplanarWeights(
    float3 normal)
{
    float3 w =
        pow(
            abs(normal),
            4.0);

    return
        w /
        max(
            w.x + w.y + w.z,
            0.0001);
}

float Scene5TriplanarFbm(
    float3 worldPos,
    float3 normal,
    float scale)
{
    float3 w =
        Scene5TriplanarWeights(
            normal);

    float nx =
        Scene5Fbm(
            worldPos.zy *
            scale +
            float2(
                17.3,
                -4.1));

    float ny =
        Scene5Fbm(
            worldPos.xz *
            scale +
            float2(
                -8.7,
                12.9));

    float nz =
        Scene5Fbm(
            worldPos.xy *
            scale +
            float2(
                31.1,
                6.8));

    return
        nx * w.x +
        ny * w.y +
        nz * w.z;
}

float Scene5TriplanarRidged(
    float3 worldPos,
    float3 normal,
    float scale)
{
    float3 w =
        Scene5TriplanarWeights(
            normal);

    float nx =
        Scene5RidgedFbm(
            worldPos.zy *
            scale +
            float2(
                -5.2,
                14.3));

    float ny =
        Scene5RidgedFbm(
            worldPos.xz *
            scale +
            float2(
                11.9,
                -7.4));

    float nz =
        Scene5RidgedFbm(
            worldPos.xy *
            scale +
            float2(
                23.5,
                9.1));

    return
        nx * w.x +
        ny * w.y +
        nz * w.z;
}

float4 PSScene5(
    VSOut input) : SV_TARGET
{
    if (input.Glass > 7.5 && input.Glass < 8.5)
    {
        float3 n =
            normalize(
                input.Normal);

        float3 lightDir =
            normalize(
                float3(
                    -0.42,
                    0.72,
                    -0.54));

        float diffuse =
            saturate(
                dot(
                    n,
                    lightDir));

        float3 base =
            float3(
                0.020,
                0.070,
                0.018) *
            (
                0.42 +
                diffuse * 0.58);

        base =
            lerp(
                base,
                float3(
                    0.28,
                    0.40,
                    0.52),
                input.Fog * 0.65);

        return
            float4(
                saturate(base),
                1.0);
    }

    // Procedural rock geometry.
    if (input.Glass > 4.5 && input.Glass < 5.5)
    {
        float3 n =
            normalize(
                input.Normal);

        float3 sunDir =
            normalize(
                float3(
                    -0.42,
                    0.72,
                    -0.54));

        float diffuse =
            saturate(
                dot(
                    n,
                    sunDir));

        float variation =
            Scene5Fbm(
                input.WorldPos.xz *
                1.65 +
                input.WorldPos.y *
                0.37);

        float3 color =
            input.Color *
            (
                0.30 +
                diffuse *
                0.86);

        color *=
            0.82 +
            variation *
            0.32;

        float3 halfDir =
            normalize(
                sunDir +
                float3(
                    0.0,
                    0.18,
                    -1.0));

        float spec =
            pow(
                saturate(
                    dot(
                        n,
                        halfDir)),
                44.0);

        color +=
            float3(
                0.72,
                0.76,
                0.78) *
            spec *
            0.12;

        color =
            lerp(
                color,
                float3(
                    0.43,
                    0.60,
                    0.77),
                input.Fog *
                0.72);

        return
            float4(
                saturate(color),
                1.0);
    }

    // Real grass clumps.
    if (input.Glass > 5.5 && input.Glass < 6.5)
    {
        float3 n =
            normalize(
                input.Normal);

        float3 sunDir =
            normalize(
                float3(
                    -0.42,
                    0.72,
                    -0.54));

        float diffuse =
            0.42 +
            abs(
                dot(
                    n,
                    sunDir)) *
            0.58;

        float3 color =
            input.Color *
            diffuse;

        // Make blade tips slightly brighter.
        float tip =
            saturate(
                frac(
                    input.WorldPos.y *
                    1.73));

        color *=
            0.92 +
            tip *
            0.08;

        color =
            lerp(
                color,
                float3(
                    0.43,
                    0.60,
                    0.77),
                input.Fog *
                0.68);

        return
            float4(
                saturate(color),
                1.0);
    }

    // Reflective procedural river.
    if (input.Glass > 6.5 && input.Glass < 7.5)
    {
        float3 cameraPos =
            Scene5CameraPosition();

        float3 viewDir =
            normalize(
                cameraPos -
                input.WorldPos);

        float2 wp =
            input.WorldPos.xz;

        float riverCenter =
            Scene5RiverCenterX(
                wp.y);

        float riverWidth =
            Scene5RiverWidth(
                wp.y);

        float lateral =
            saturate(
                abs(
                    wp.x -
                    riverCenter) /
                max(
                    riverWidth,
                    0.001));

        // Domain-warped water coordinates remove the old diagonal repetition.
        float warp0 =
            Scene5Fbm(
                wp * 0.115 +
                float2(
                    Time * 0.070,
                    -Time * 0.045));

        float warp1 =
            Scene5Fbm(
                wp * 0.235 +
                float2(
                    -Time * 0.052,
                    Time * 0.083) +
                float2(
                    warp0,
                    -warp0) *
                1.7);

        float2 warped =
            wp +
            float2(
                warp0 - 0.5,
                warp1 - 0.5) *
            3.3;

        float eps =
            0.055;

        float hL =
            Scene5Fbm(
                (
                    warped +
                    float2(
                        -eps,
                        0.0)
                ) *
                0.82 +
                float2(
                    Time * 0.045,
                    0.0));

        float hR =
            Scene5Fbm(
                (
                    warped +
                    float2(
                         eps,
                        0.0)
                ) *
                0.82 +
                float2(
                    Time * 0.045,
                    0.0));

        float hD =
            Scene5Fbm(
                (
                    warped +
                    float2(
                        0.0,
                        -eps)
                ) *
                0.82 +
                float2(
                    0.0,
                    -Time * 0.038));

        float hU =
            Scene5Fbm(
                (
                    warped +
                    float2(
                        0.0,
                         eps)
                ) *
                0.82 +
                float2(
                    0.0,
                    -Time * 0.038));

        float microX =
            Scene5Noise2D(
                warped * 3.7 +
                float2(
                    Time * 0.22,
                    -11.4)) -
            0.5;

        float microZ =
            Scene5Noise2D(
                warped * 4.1 +
                float2(
                    19.2,
                    -Time * 0.19)) -
            0.5;

        float3 n =
            normalize(
                float3(
                    (hL - hR) * 0.62 +
                    microX * 0.045,
                    1.0,
                    (hD - hU) * 0.62 +
                    microZ * 0.045));

        float ndv =
            saturate(
                dot(
                    n,
                    viewDir));

        float fresnel =
            0.028 +
            0.972 *
            pow(
                1.0 -
                ndv,
                5.0);

        float3 reflectedDir =
            reflect(
                -viewDir,
                n);

        float skyHeight =
            saturate(
                reflectedDir.y *
                0.5 +
                0.5);

        float3 horizonSky =
            float3(
                0.26,
                0.43,
                0.62);

        float3 zenithSky =
            float3(
                0.045,
                0.115,
                0.235);

        float3 reflectedSky =
            lerp(
                horizonSky,
                zenithSky,
                pow(
                    skyHeight,
                    0.72));

        // Darker water in the center, lighter and greener close to the banks.
        float edgeShallow =
            smoothstep(
                0.58,
                1.0,
                lateral);

        // Depth proxy: deepest near river center, shallowest at the banks.
        // This gives the same visual role as depth-based extinction/refraction
        // without requiring a separate refraction render target.
        float waterDepthProxy =
            saturate(
                1.0 -
                lateral);

        waterDepthProxy =
            waterDepthProxy *
            waterDepthProxy;

        float3 deepWater =
            float3(
                0.010,
                0.050,
                0.068);

        float3 midWater =
            float3(
                0.025,
                0.115,
                0.135);

        float3 shallowWater =
            float3(
                0.105,
                0.235,
                0.205);

        float bodyNoise =
            saturate(
                Scene5Fbm(
                    warped * 0.31) *
                0.72 +
                warp1 *
                0.28);

        float3 waterBody =
            lerp(
                deepWater,
                midWater,
                bodyNoise);

        waterBody =
            lerp(
                waterBody,
                shallowWater,
                edgeShallow * 0.72);

        // Approximate RGB extinction with depth. Red disappears first,
        // followed by green, while blue survives farther.
        float3 extinction =
            exp(
                -float3(
                    2.8,
                    1.15,
                    0.52) *
                waterDepthProxy *
                0.72);

        float3 depthTint =
            float3(
                0.012,
                0.070,
                0.105);

        waterBody =
            lerp(
                depthTint,
                waterBody,
                extinction);

        // Refraction-style distortion: use the refracted direction to perturb
        // the shallow colour response. This is intentionally subtle because
        // Scene 5 currently has no separate scene-colour refraction texture.
        float3 refractedDir =
            refract(
                -viewDir,
                n,
                1.0 / 1.333);

        float refractPattern =
            Scene5Fbm(
                wp * 0.44 +
                refractedDir.xz * 5.5 +
                float2(
                    Time * 0.055,
                    -Time * 0.041));

        float3 refractedColor =
            lerp(
                float3(
                    0.055,
                    0.155,
                    0.145),
                float3(
                    0.125,
                    0.285,
                    0.235),
                refractPattern);

        waterBody =
            lerp(
                waterBody,
                refractedColor,
                edgeShallow * 0.24);

        // Reflection grows strongly toward grazing angles.
        float reflectionAmount =
            saturate(
                0.16 +
                fresnel * 0.82);

        float3 color =
            lerp(
                waterBody,
                reflectedSky,
                reflectionAmount);

        float3 sunDir =
            normalize(
                float3(
                    -0.42,
                    0.72,
                    -0.54));

        float3 halfDir =
            normalize(
                sunDir +
                viewDir);

        float broadSpecular =
            pow(
                saturate(
                    dot(
                        n,
                        halfDir)),
                72.0);

        float sharpSpecular =
            pow(
                saturate(
                    dot(
                        n,
                        halfDir)),
                260.0);

        color +=
            float3(
                1.00,
                0.91,
                0.76) *
            (
                broadSpecular * 0.24 +
                sharpSpecular * 0.82
            );

        // Irregular sparkle field; no long diagonal bands.
        float sparkleNoise =
            Scene5Noise2D(
                warped * 7.6 +
                float2(
                    Time * 0.48,
                    -Time * 0.31));

        float sparkle =
            pow(
                saturate(
                    sparkleNoise -
                    0.72) /
                0.28,
                5.0);

        color +=
            float3(
                0.72,
                0.88,
                1.00) *
            sparkle *
            fresnel *
            0.13;

        // Dark wet-looking margin where water meets the bank.
        float bankDarkening =
            smoothstep(
                0.78,
                1.0,
                lateral);

        color *=
            1.0 -
            bankDarkening *
            0.16;

        // Procedural shore foam/noise inspired by common real-time water
        // shaders: foam is strongest at shallow banks and broken up by noise.
        float foamNoise =
            Scene5Fbm(
                wp * 1.18 +
                float2(
                    Time * 0.12,
                    -Time * 0.095));

        float foamBand =
            smoothstep(
                0.70,
                0.88,
                lateral) *
            (
                1.0 -
                smoothstep(
                    0.88,
                    1.0,
                    lateral)
            );

        float foam =
            foamBand *
            smoothstep(
                0.46,
                0.72,
                foamNoise);

        color =
            lerp(
                color,
                float3(
                    0.76,
                    0.83,
                    0.80),
                foam * 0.42);

        color =
            lerp(
                color,
                float3(
                    0.30,
                    0.48,
                    0.66),
                input.Fog *
                0.44);

        return
            float4(
                saturate(color),
                1.0);
    }

    float3 n0 =
        normalize(
            input.Normal);

    float3 sunDir =
        normalize(
            float3(
                -0.42,
                0.72,
                -0.54));

    float3 viewDir =
        normalize(
            float3(
                0.0,
                0.18,
                -1.0));

    float slope =
        1.0 -
        saturate(
            n0.y);

    float altitude =
        saturate(
            (input.WorldPos.y + 7.0) /
            18.0);

    float2 p =
        input.WorldPos.xz;

    // --------------------------------------------------------
    // Domain-warped stochastic material space.
    // Unlike the old sin/cos patterns, this has no visible grid direction.
    // --------------------------------------------------------
    float2 warpA =
        float2(
            Scene5Fbm(
                p * 0.036 +
                float2(
                    7.1,
                    2.7)),
            Scene5Fbm(
                p * 0.036 +
                float2(
                    -3.9,
                    11.2)));

    float2 warpB =
        float2(
            Scene5Fbm(
                p * 0.091 +
                warpA * 2.8 +
                float2(
                    13.2,
                    -4.1)),
            Scene5Fbm(
                p * 0.091 +
                warpA * 2.8 +
                float2(
                    -8.7,
                    6.4)));

    float2 warpedP =
        p +
        (
            warpA -
            0.5
        ) *
        8.0 +
        (
            warpB -
            0.5
        ) *
        3.2;

    float macroNoise =
        Scene5Fbm(
            warpedP * 0.024);

    float patchNoise =
        Scene5Fbm(
            warpedP * 0.072 +
            float2(
                19.3,
                -8.1));

    float materialNoise =
        Scene5Fbm(
            warpedP * 0.19 +
            float2(
                -4.7,
                12.6));

    float fineNoise =
        Scene5Fbm(
            warpedP * 0.67 +
            float2(
                31.7,
                14.2));

    float microNoise =
        Scene5Noise2D(
            warpedP * 2.8 +
            float2(
                -17.4,
                29.6));

    float ridged =
        Scene5RidgedFbm(
            warpedP * 0.11 +
            float2(
                8.6,
                -2.3));

    // Procedural triplanar material detail: the same material is projected
    // from X/Y/Z and blended by the surface normal. This removes stretching on
    // steep slopes and gives cliffs genuinely different detail orientation.
    float triMacro =
        Scene5TriplanarFbm(
            input.WorldPos,
            n0,
            0.055);

    float triDetail =
        Scene5TriplanarFbm(
            input.WorldPos,
            n0,
            0.38);

    float triMicro =
        Scene5TriplanarFbm(
            input.WorldPos,
            n0,
            1.55);

    float triRidged =
        Scene5TriplanarRidged(
            input.WorldPos,
            n0,
            0.18);

    // --------------------------------------------------------
    // Natural material masks.
    // --------------------------------------------------------
    float grassMask =
        1.0 -
        smoothstep(
            0.19,
            0.53,
            slope);

    grassMask *=
        1.0 -
        smoothstep(
            0.72,
            0.96,
            altitude);

    grassMask =
        saturate(
            grassMask +
            (
                macroNoise -
                0.5
            ) *
            0.24 +
            (
                patchNoise -
                0.5
            ) *
            0.13);

    float rockMask =
        smoothstep(
            0.36,
            0.66,
            slope);

    rockMask =
        saturate(
            rockMask +
            smoothstep(
                0.60,
                0.90,
                altitude) *
            0.64 +
            (
                ridged -
                0.5
            ) *
            0.10 +
            (
                triRidged -
                0.5
            ) *
            0.22);

    float soilMask =
        smoothstep(
            0.12,
            0.40,
            slope) *
        (
            1.0 -
            smoothstep(
                0.55,
                0.77,
                slope)
        );

    soilMask =
        saturate(
            soilMask +
            (
                1.0 -
                grassMask
            ) *
            patchNoise *
            0.22);

    float valley =
        1.0 -
        smoothstep(
            -2.2,
            1.1,
            input.WorldPos.y);

    float dampMask =
        saturate(
            valley *
            (
                1.0 -
                rockMask
            ) *
            (
                0.58 +
                patchNoise *
                0.42
            ));

    // --------------------------------------------------------
    // River-bank sand.
    // Narrow, irregular strips on both sides of the water.  The mask follows
    // exactly the same procedural river center/width as the water geometry.
    // --------------------------------------------------------
    float riverCenterForBank =
        Scene5RiverCenterX(
            input.WorldPos.z);

    float riverWidthForBank =
        Scene5RiverWidth(
            input.WorldPos.z);

    float riverDistanceForBank =
        abs(
            input.WorldPos.x -
            riverCenterForBank);

    float bankNoise =
        Scene5Fbm(
            warpedP * 0.115 +
            float2(
                41.7,
                -16.3));

    float bankOuter =
        riverWidthForBank +
        0.95 +
        (bankNoise - 0.5) * 0.55;

    float bankInner =
        riverWidthForBank -
        0.10;

    float sandMask =
        smoothstep(
            bankInner,
            riverWidthForBank + 0.18,
            riverDistanceForBank) *
        (
            1.0 -
            smoothstep(
                riverWidthForBank + 0.35,
                bankOuter,
                riverDistanceForBank)
        );

    // Sand should not climb steep rocky slopes.
    sandMask *=
        1.0 -
        smoothstep(
            0.20,
            0.43,
            slope);

    sandMask *=
        0.76 +
        patchNoise * 0.24;

    // --------------------------------------------------------
    // Grass.
    // --------------------------------------------------------
    float3 grassDark =
        float3(
            0.016,
            0.057,
            0.011);

    float3 grassMid =
        float3(
            0.050,
            0.150,
            0.024);

    float3 grassLight =
        float3(
            0.135,
            0.292,
            0.060);

    float grassVariation =
        saturate(
            materialNoise *
            0.42 +
            macroNoise *
            0.18 +
            fineNoise *
            0.08 +
            triMacro *
            0.18 +
            triDetail *
            0.10 +
            triMicro *
            0.04);

    float3 grass =
        lerp(
            grassDark,
            grassMid,
            saturate(
                grassVariation *
                1.34));

    grass =
        lerp(
            grass,
            grassLight,
            smoothstep(
                0.52,
                0.88,
                grassVariation));

    float dryPatch =
        smoothstep(
            0.67,
            0.91,
            Scene5Fbm(
                warpedP * 0.058 +
                float2(
                    4.9,
                    18.1)));

    grass =
        lerp(
            grass,
            float3(
                0.165,
                0.190,
                0.068),
            dryPatch *
            0.27);

    // --------------------------------------------------------
    // Soil.
    // --------------------------------------------------------
    float soilVariation =
        saturate(
            patchNoise *
            0.36 +
            materialNoise *
            0.22 +
            fineNoise *
            0.08 +
            triMacro *
            0.16 +
            triDetail *
            0.12 +
            triMicro *
            0.06);

    float3 soil =
        lerp(
            float3(
                0.050,
                0.024,
                0.009),
            float3(
                0.255,
                0.137,
                0.043),
            soilVariation);

    soil *=
        0.91 +
        (
            fineNoise -
            0.5
        ) *
        0.17;

    // --------------------------------------------------------
    // Rock.
    // --------------------------------------------------------
    float rockVariation =
        saturate(
            ridged *
            0.22 +
            materialNoise *
            0.16 +
            fineNoise *
            0.08 +
            triRidged *
            0.32 +
            triDetail *
            0.16 +
            triMicro *
            0.06);

    float3 rock =
        lerp(
            float3(
                0.082,
                0.088,
                0.085),
            float3(
                0.375,
                0.385,
                0.366),
            rockVariation);

    float geology =
        Scene5RidgedFbm(
            float2(
                warpedP.x * 0.071 +
                input.WorldPos.y * 0.29,
                warpedP.y * 0.057 -
                input.WorldPos.y * 0.23));

    rock *=
        0.74 +
        geology *
        0.20 +
        triRidged *
        0.24;

    // --------------------------------------------------------
    // Sparse pebbles / gravel.
    // --------------------------------------------------------
    float2 pebbleCell =
        floor(
            warpedP *
            1.75);

    float pebbleSeed =
        Scene5Hash21(
            pebbleCell);

    float pebble =
        smoothstep(
            0.945,
            0.995,
            pebbleSeed);

    pebble *=
        saturate(
            soilMask *
            0.88 +
            rockMask *
            0.74);

    float3 pebbleColor =
        lerp(
            float3(
                0.095,
                0.087,
                0.071),
            float3(
                0.410,
                0.418,
                0.392),
            pebbleSeed);

    float sandFine =
        Scene5Fbm(
            warpedP * 0.92 +
            float2(
                7.4,
                33.8));

    float sandCoarse =
        Scene5Noise2D(
            warpedP * 3.65 +
            float2(
                -22.1,
                5.6));

    float3 sand =
        lerp(
            float3(
                0.205,
                0.145,
                0.073),
            float3(
                0.455,
                0.335,
                0.165),
            saturate(
                sandFine * 0.76 +
                sandCoarse * 0.24));

    // Darker wet edge immediately beside the river.
    float wetSand =
        1.0 -
        smoothstep(
            riverWidthForBank + 0.02,
            riverWidthForBank + 0.42,
            riverDistanceForBank);

    sand *=
        lerp(
            1.0,
            0.58,
            wetSand * sandMask);

    // --------------------------------------------------------
    // Composite materials.
    // --------------------------------------------------------
    float3 material =
        grass;

    material =
        lerp(
            material,
            soil,
            saturate(
                soilMask *
                0.87));

    material =
        lerp(
            material,
            sand,
            saturate(
                sandMask * 0.96));

    material =
        lerp(
            material,
            rock,
            saturate(
                rockMask * (1.0 - sandMask * 0.82)));

    material =
        lerp(
            material,
            pebbleColor,
            pebble *
            0.68);

    float3 dampColor =
        material *
        float3(
            0.48,
            0.58,
            0.49);

    material =
        lerp(
            material,
            dampColor,
            dampMask *
            0.53);

    // --------------------------------------------------------
    // Stochastic detail normal.
    // --------------------------------------------------------
    float eps =
        0.085;

    float hX1 =
        Scene5Fbm(
            (
                warpedP +
                float2(
                    eps,
                    0.0)
            ) *
            0.72);

    float hX0 =
        Scene5Fbm(
            (
                warpedP -
                float2(
                    eps,
                    0.0)
            ) *
            0.72);

    float hZ1 =
        Scene5Fbm(
            (
                warpedP +
                float2(
                    0.0,
                    eps)
            ) *
            0.72);

    float hZ0 =
        Scene5Fbm(
            (
                warpedP -
                float2(
                    0.0,
                    eps)
            ) *
            0.72);

    float detailX =
        hX0 -
        hX1;

    float detailZ =
        hZ0 -
        hZ1;

    detailX +=
        (
            microNoise -
            0.5
        ) *
        0.040 +
        (
            triMicro -
            0.5
        ) *
        0.050;

    detailZ +=
        (
            Scene5Noise2D(
                warpedP *
                3.11 +
                float2(
                    23.7,
                    -9.4)) -
            0.5
        ) *
        0.055;

    float bumpStrength =
        0.88 +
        rockMask *
        1.24 +
        soilMask *
        0.31 +
        pebble *
        0.51;

    float3 n =
        normalize(
            n0 +
            float3(
                detailX *
                bumpStrength,
                0.0,
                detailZ *
                bumpStrength));

    // --------------------------------------------------------
    // Lighting.
    // --------------------------------------------------------
    float diffuse =
        saturate(
            dot(
                n,
                sunDir));

    float3 halfDir =
        normalize(
            sunDir +
            viewDir);

    float roughness =
        saturate(
            0.87 -
            rockMask *
            0.24 -
            dampMask *
            0.22 -
            pebble *
            0.15);

    float shininess =
        lerp(
            14.0,
            78.0,
            1.0 -
            roughness);

    float specular =
        pow(
            saturate(
                dot(
                    n,
                    halfDir)),
            shininess);

    float fresnel =
        pow(
            1.0 -
            saturate(
                dot(
                    n,
                    viewDir)),
            4.0);

    float cavity =
        saturate(
            0.90 +
            n0.y *
            0.10 -
            slope *
            0.20 -
            dampMask *
            0.06 +
            (
                macroNoise -
                0.5
            ) *
            0.05);

    float3 sunColor =
        float3(
            1.00,
            0.89,
            0.72);

    float3 color =
        material *
        (
            0.19 +
            diffuse *
            0.98) *
        cavity;

    color +=
        sunColor *
        specular *
        (
            0.015 +
            rockMask *
            0.085 +
            dampMask *
            0.075 +
            pebble *
            0.055);

    color +=
        float3(
            0.34,
            0.50,
            0.68) *
        fresnel *
        (
            0.018 +
            dampMask *
            0.032);

    // --------------------------------------------------------
    // Preserve v6/v7 overall GPU workload.
    // --------------------------------------------------------
    int materialIterations =
        Mode > 0.5 ? 72 : 44;

    float work =
        0.0;

    float3 w =
        float3(
            macroNoise,
            materialNoise,
            fineNoise);

    [loop]
    for (int i = 0; i < materialIterations; ++i)
    {
        float fi =
            (float)i +
            1.0;

        w =
            frac(
                sin(
                    w.yzx *
                    (
                        1.37 +
                        fi *
                        0.007
                    ) +
                    w.zxy *
                    (
                        1.91 +
                        fi *
                        0.005
                    ) +
                    float3(
                        p.x,
                        input.WorldPos.y,
                        p.y) *
                    (
                        0.011 +
                        fi *
                        0.0007
                    )
                ) *
                43758.5453);

        work +=
            dot(
                w,
                float3(
                    0.31,
                    0.37,
                    0.32));
    }

    color *=
        0.996 +
        (
            work /
            max(
                (float)materialIterations,
                1.0)
        ) *
        0.008;

    float3 hazeColor =
        float3(
            0.43,
            0.60,
            0.77);

    color =
        lerp(
            color,
            hazeColor,
            input.Fog *
            0.72);

    return
        float4(
            saturate(color),
            1.0);
}

// Final shader entry points select the active benchmark scene.
VSOut VSMain(
    uint vertexId : SV_VertexID,
    uint instanceId : SV_InstanceID)
{
    if (Scene < 1.5)
    {
        return VSScene1(
            vertexId,
            instanceId);
    }

    if (Scene < 2.5)
    {
        return VSScene2(
            vertexId,
            instanceId);
    }

    if (Scene < 3.5)
    {
        return VSScene3(
            vertexId,
            instanceId);
    }

    if (Scene < 4.5)
    {
        return VSScene4(
            vertexId,
            instanceId);
    }

    return VSScene5(
        vertexId,
        instanceId);
}

float4 PSMain(
    VSOut input) : SV_TARGET
{
    if (Scene < 1.5)
    {
        return PSScene1(input);
    }

    if (Scene < 2.5)
    {
        return PSScene2(input);
    }

    if (Scene < 3.5)
    {
        return PSScene3(input);
    }

    if (Scene < 4.5)
    {
        return PSScene4(input);
    }

    return PSScene5(input);
}
""";

        /// <summary>
        /// Stores the window, render size and stress level and normalizes the requested scene list.
        /// No Direct3D work happens until Start.
        /// </summary>
        public GpuBenchmarkDirect3DRunner(
            nint windowHandle,
            int renderWidth,
            int renderHeight,
            GpuStressLevel stressLevel,
            IReadOnlyCollection<int>? tests = null)
        {
            hwnd =
                windowHandle;

            width =
                renderWidth;

            height =
                renderHeight;

            level =
                stressLevel;

            // Keeps only values from 1 to 6, drops duplicates and sorts them, so scenes run in
            // numeric order whatever order the caller used. For example, {5, 3, 3, 9} becomes {3,
            // 5}. A null list means all six scenes.
            selectedScenes =
                (tests ?? new[] { 1, 2, 3, 4, 5, 6 })
                    .Where(
                        x =>
                            x >= 1 &&
                            x <= 6)
                    .Distinct()
                    .OrderBy(
                        x =>
                            x)
                    .ToArray();

            // Every entry may have been filtered out, as with {0, 7}. Falling back to all six
            // keeps selectedScenes non-empty, which CurrentScene, CurrentSceneElapsed and the
            // duration sum rely on.
            if (selectedScenes.Length == 0)
            {
                selectedScenes =
                    new[] { 1, 2, 3, 4, 5, 6 };
            }

            // The run lasts as long as the chosen scenes together. For example, {3, 5} gives 10 +
            // 16 = 26 seconds. The cast to int truncates, which changes nothing while every
            // SceneDurations entry is a whole number.
            durationSeconds =
                (int)selectedScenes.Sum(
                    x => SceneDurations[x - 1]);
        }

        /// <summary>
        /// Number of frames counted toward AverageFps; only the render thread writes it.
        /// </summary>
        public long BenchmarkFrames
        {
            get
            {
                return benchmarkFrames;
            }
        }

        /// <summary>
        /// True while the scene 5 or scene 6 renderer is being constructed. During that time no
        /// frames are presented and the stopwatch is paused, so a caller can show PreparingText.
        /// </summary>
        public bool IsPreparing
        {
            get
            {
                return preparing;
            }
        }

        /// <summary>
        /// Message matching IsPreparing; it is empty outside preparation.
        /// </summary>
        public string PreparingText
        {
            get
            {
                return preparingText;
            }
        }

        /// <summary>
        /// Every render-loop iteration since Start, including the ones excluded from the benchmark
        /// figures.
        /// </summary>
        public long TotalFrames
        {
            get
            {
                return totalFrames;
            }
        }

        /// <summary>
        /// Reciprocal of the last loop iteration's duration; Start resets it to 0 and the render
        /// thread updates it on every iteration that took measurable time.
        /// </summary>
        public double CurrentFps
        {
            get;
            private set;
        }

        /// <summary>
        /// benchmarkFrames divided by measuredBenchmarkSeconds, recomputed after each counted
        /// frame; it stays 0 until the first counted frame.
        /// </summary>
        public double AverageFps
        {
            get;
            private set;
        }

        /// <summary>
        /// Highest average over any 16 consecutive counted frames, so one unusually short frame
        /// cannot set the value by itself.
        /// </summary>
        public double MaxFps
        {
            get;
            private set;
        }

        /// <summary>
        /// Score reported by the scene 6 renderer, or 0 until that renderer exists.
        /// </summary>
        public int MemoryScore
        {
            get
            {
                return memoryRenderer?.MemoryScore ?? 0;
            }
        }

        /// <summary>
        /// Maps stopwatch seconds onto the ordered scene list by adding up durations. With scenes
        /// {2, 4} (10 s and 12 s) at 15 s: 15 is not below 10, so elapsed becomes 10; 15 is below
        /// 22, so the result is scene 4. After the last boundary the last selected scene is
        /// returned, so the result is always one of the selected scenes.
        /// </summary>
        public int CurrentScene
        {
            get
            {
                var seconds =
                    stopwatch.Elapsed.TotalSeconds;

                double elapsed = 0;

                foreach (var scene in selectedScenes)
                {
                    double duration =
                        SceneDurations[scene - 1];

                    // Boundaries are half-open: with scenes {1, 2}, the time 10.0 s already
                    // belongs to scene 2.
                    if (seconds < elapsed + duration)
                    {
                        return scene;
                    }

                    elapsed += duration;
                }

                // Reached only once every duration has passed. The empty-array branch cannot be
                // taken after construction, and it keeps the ^1 index from throwing.
                return selectedScenes.Length == 0
                    ? 1
                    : selectedScenes[
                        ^1];
            }
        }

        /// <summary>
        /// Number of selected scenes, for progress displays such as "test 2 of 3".
        /// </summary>
        public int SelectedTestCount
        {
            get
            {
                return selectedScenes.Length;
            }
        }

        /// <summary>
        /// 1-based position of the current scene within the selection. With scenes {2, 4} during
        /// scene 4 it returns 2.
        /// </summary>
        public int CurrentTestPosition
        {
            get
            {
                var scene = CurrentScene;
                var index =
                    Array.IndexOf(
                        selectedScenes,
                        scene);

                // Every scene returned by CurrentScene comes from selectedScenes, so the index is
                // found. A missing scene would map to position 1.
                return index < 0
                    ? 1
                    : index + 1;
            }
        }

        /// <summary>
        /// Seconds since the current scene began, found with the same walk as CurrentScene. With
        /// scenes {2, 4} at 15 s it returns 15 − 10 = 5. RenderFrame passes this value as the
        /// shader Time, so every scene's animation starts from 0.
        /// </summary>
        private double CurrentSceneElapsed
        {
            get
            {
                var seconds =
                    stopwatch.Elapsed.TotalSeconds;

                double elapsed = 0;

                foreach (var scene in selectedScenes)
                {
                    double duration =
                        SceneDurations[scene - 1];

                    if (seconds < elapsed + duration)
                    {
                        return Math.Max(
                            0,
                            seconds - elapsed);
                    }

                    elapsed += duration;
                }

                // Past the total duration it returns 0 instead of time into the last scene.
                // RenderFrame stops the run at that same point.
                return 0;
            }
        }

        /// <summary>
        /// Display label for the current scene. The default arm covers values outside 1 to 6, which
        /// CurrentScene does not produce.
        /// </summary>
        public string CurrentSceneName
        {
            get
            {
                return CurrentScene switch
                {
                    1 => "GEOMETRY TEST",
                    2 => "LIGHTING TEST",
                    3 => "PARTICLE TEST",
                    4 => "ALU / SHADER TEST",
                    5 => "3D RENDER TEST",
                    6 => "MEMORY / VRAM TEST",
                    _ => "GPU TEST"
                };
            }
        }

        /// <summary>
        /// Reflects the running flag, which turns false on Stop, Dispose, the time limit or a
        /// failed scene 6 setup.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return running;
            }
        }

        /// <summary>
        /// Chooses the heavier constants everywhere: instance counts, subdivisions, MSAA sample
        /// counts, shader Mode and the scene renderers' workload flag.
        /// </summary>
        private bool IsExtreme
        {
            get
            {
                return level == GpuStressLevel.Extreme;
            }
        }

        /// <summary>
        /// Builds every Direct3D resource, resets counters and clock, and then starts the render
        /// thread. A call while the runner is already running returns without doing anything.
        /// </summary>
        public void Start()
        {
            if (running)
            {
                return;
            }

            // Runs before any state is reset. If device, swap chain, target or shader creation
            // throws, the exception reaches the caller, running stays false and no thread is
            // started.
            InitializeDirect3D();

            // Counters and FPS figures are zeroed here, so a runner started again begins from
            // clean totals.
            totalFrames =
                0;

            benchmarkFrames =
                0;

            measuredBenchmarkSeconds =
                0;

            preparing =
                false;

            preparingText =
                "";

            maxFps =
                0;

            maxFpsFrameTimeIndex =
                0;

            maxFpsFrameTimeCount =
                0;

            // The frame-time window is cleared, so MaxFps from a new run never mixes in times from
            // an old one.
            Array.Clear(
                maxFpsFrameTimes,
                0,
                maxFpsFrameTimes.Length);

            // Restart zeroes the clock just before frames begin. lastFrameTime and lastFpsTime are
            // then set to 0 to match, so the first delta is measured from this moment.
            stopwatch.Restart();

            lastFrameTime =
                0;

            lastFpsTime =
                0;

            CurrentFps =
                0;

            AverageFps =
                0;

            MaxFps =
                0;

            // Must be set before the thread starts, because RenderLoop exits at once if it reads
            // false.
            running =
                true;

            // Marked as a background thread so it does not keep the process alive once the
            // foreground threads have ended.
            renderThread =
                new Thread(RenderLoop)
                {
                    IsBackground = true,
                    Name = "HDT GPU Benchmark Render Thread"
                };

            renderThread.Start();
        }

        /// <summary>
        /// Ends the run. Clearing running lets the loop exit after its current frame; the thread is
        /// joined unless Stop is called on the render thread itself; then the clock is paused so
        /// CurrentScene and CurrentSceneElapsed stop advancing. A call while not running returns at
        /// once.
        /// </summary>
        public void Stop(
            bool cancelledByUser)
        {
            if (!running)
            {
                return;
            }

            running =
                false;

            // RenderFrame calls Stop from the render thread when the time limit is reached.
            // Joining there would mean waiting for the calling thread's own end, so the identity
            // check skips the join in that case.
            if (renderThread is not null &&
                renderThread.IsAlive &&
                !ReferenceEquals(
                    Thread.CurrentThread,
                    renderThread))
            {
                renderThread.Join();
            }

            // Pausing rather than resetting keeps the final scene and elapsed time readable after
            // the run.
            stopwatch.Stop();
        }

        /// <summary>
        /// Body of the render thread. It draws one frame and then updates the statistics from the
        /// stopwatch: CurrentFps follows every iteration, while AverageFps and MaxFps use only
        /// counted frames.
        /// </summary>
        private void RenderLoop()
        {
            while (running)
            {
                RenderFrame();

                // The time is read after RenderFrame returns, so delta covers a whole iteration,
                // including Present.
                var time =
                    stopwatch.Elapsed.TotalSeconds;

                var delta =
                    time -
                    lastFpsTime;

                // Stored for the next iteration. The preparation code in RenderFrame also re-bases
                // this value, so the build time of a renderer does not show up as one long frame.
                lastFpsTime =
                    time;

                // Counts each loop iteration.
                totalFrames++;

                // A delta of 0 means the clock did not advance; skipping it avoids dividing by
                // zero.
                if (delta > 0)
                {
                    CurrentFps =
                        1.0 /
                        delta;
                }

                // Counted frames exclude the first second of the run, all of scene 6 and any frame
                // while preparing is set. The delta > 0 test keeps zero-length iterations out of
                // both the sum and the frame-time window.
                if (time >= 1.0 &&
                    CurrentScene <= 5 &&
                    !preparing &&
                    delta > 0)
                {
                    benchmarkFrames++;
                    // Summing only the deltas of counted frames keeps excluded time out of the
                    // denominator. For example, 300 counted frames over 2.5 s give an AverageFps
                    // of 120.
                    measuredBenchmarkSeconds += delta;

                    if (measuredBenchmarkSeconds > 0)
                    {
                        AverageFps =
                            benchmarkFrames / measuredBenchmarkSeconds;
                    }

                    // Writes the newest frame time into the ring, overwriting the oldest once 16
                    // are stored.
                    maxFpsFrameTimes[maxFpsFrameTimeIndex] =
                        delta;

                    maxFpsFrameTimeIndex =
                        (maxFpsFrameTimeIndex + 1) % MaxFpsWindowSize;

                    // The count stops at the window size, so it records whether the ring has
                    // filled at least once.
                    if (maxFpsFrameTimeCount < MaxFpsWindowSize)
                    {
                        maxFpsFrameTimeCount++;
                    }

                    // Only a full window yields a candidate. Sixteen frame times summing to 0.1 s
                    // give 16 / 0.1 = 160 fps. The window slides by one frame each time, so MaxFps
                    // is the best 16-frame average so far, and it never decreases during a run.
                    if (maxFpsFrameTimeCount == MaxFpsWindowSize)
                    {
                        double sum =
                            0;

                        for (int i = 0; i < MaxFpsWindowSize; i++)
                        {
                            sum += maxFpsFrameTimes[i];
                        }

                        if (sum > 0)
                        {
                            double windowedFps =
                                MaxFpsWindowSize / sum;

                            if (windowedFps > MaxFps)
                            {
                                MaxFps =
                                    windowedFps;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a hardware device at feature level 11.1 or 11.0 and a swap chain for the window
        /// through the DXGI factory that owns the device's adapter. It then builds every fixed
        /// target, state, shader and buffer and sets the viewport.
        /// </summary>
        private void InitializeDirect3D()
        {
            // Listed from highest to lowest; device creation takes the first level the driver
            // supports.
            var featureLevels =
                new[]
                {
                    FeatureLevel.Level_11_1,
                    FeatureLevel.Level_11_0
                };

            // A null adapter selects the default adapter. BgraSupport is requested as a creation
            // flag, and CheckError turns a failing result into an exception, so none of the code
            // below runs without a device.
            D3D11CreateDevice(
                    null,
                    DriverType.Hardware,
                    DeviceCreationFlags.BgraSupport,
                    featureLevels,
                    out device,
                    out context)
                .CheckError();

            // The factory is reached through the device's own adapter, so the swap chain comes
            // from the factory that owns this device. The using declarations release these three
            // interfaces when the method returns.
            using var dxgiDevice =
                device.QueryInterface<IDXGIDevice>();

            using var adapter =
                dxgiDevice.GetAdapter();

            using var factory =
                adapter.GetParent<IDXGIFactory2>();

            // Two single-sample buffers at render size. Scenes that need multisampling draw to
            // separate targets and resolve into buffer 0, and R8G8B8A8_UNorm is also the format
            // named in those resolves.
            var description =
                new SwapChainDescription1
                {
                    Width =
                        (uint)width,

                    Height =
                        (uint)height,

                    Format =
                        Format.R8G8B8A8_UNorm,

                    BufferCount =
                        2,

                    BufferUsage =
                        Usage.RenderTargetOutput,

                    SampleDescription =
                        new SampleDescription(
                            1,
                            0),

                    SwapEffect =
                        SwapEffect.Discard,

                    Scaling =
                        Scaling.Stretch,

                    AlphaMode =
                        AlphaMode.Ignore
                };

            // Binds the swap chain to the window handle given to the constructor; buffer 0 becomes
            // the back buffer used below.
            swapChain =
                factory.CreateSwapChainForHwnd(
                    device,
                    hwnd,
                    description);

            // Order matters only for the first step, because the render target view needs the swap
            // chain. The other resources need just the device, and the viewport is set here and
            // again at the start of every frame.
            CreateRenderTarget();
            CreateRenderStates();
            CreateGeometryDepthTarget();
            CreateVehicleMsaaTargets();
            LoadShaders();
            LoadComputeShader();
            CreateComputeTarget();
            CreateBenchmarkBuffer();
            CreateTextureSampler();

            context.RSSetViewport(
                new Viewport(
                    0,
                    0,
                    width,
                    height));
        }

        /// <summary>
        /// Takes buffer 0 of the swap chain and creates the view that frames draw into.
        /// </summary>
        private void CreateRenderTarget()
        {
            // Kept as a texture as well, because ResolveSubresource needs the resource rather than
            // the view.
            backBufferTexture =
                swapChain.GetBuffer<
                    ID3D11Texture2D>(0);

            renderTargetView =
                device.CreateRenderTargetView(
                    backBufferTexture);
        }

        /// <summary>
        /// Builds the MSAA color and depth pair used by scenes 4 and 5, starting with the highest
        /// sample count. Once the pair exists it is reused: the early return makes the later call
        /// during scene 5 preparation do nothing.
        /// </summary>
        private void CreateVehicleMsaaTargets()
        {
            // The color texture is assigned only when a full pair succeeds; failed attempts set it
            // back to null. A non-null value therefore means all four objects exist.
            if (vehicleMsaaColorTexture is not null)
            {
                return;
            }

            // Try the highest sample count first, then fall back.
            uint[] sampleCounts =
                IsExtreme
                    ? new uint[]
                    {
                        8,
                        4,
                        2,
                        1
                    }
                    : new uint[]
                    {
                        4,
                        2,
                        1
                    };

            // Keeps the error from the last failed attempt, which becomes the inner exception if
            // every count fails.
            Exception? lastException =
                null;

            // Tries 8, 4, 2, 1 in Extreme and 4, 2, 1 in Standard. The first count for which all
            // four objects are created wins, and the break ends the search.
            foreach (uint sampleCount in sampleCounts)
            {
                try
                {
                    // Same size and format as the back buffer, because a resolve needs matching
                    // dimensions and format; only the sample count differs.
                    vehicleMsaaColorTexture =
                        device.CreateTexture2D(
                            new Texture2DDescription
                            {
                                Width =
                                    (uint)width,

                                Height =
                                    (uint)height,

                                MipLevels =
                                    1,

                                ArraySize =
                                    1,

                                Format =
                                    Format.R8G8B8A8_UNorm,

                                SampleDescription =
                                    new SampleDescription(
                                        sampleCount,
                                        0),

                                Usage =
                                    ResourceUsage.Default,

                                BindFlags =
                                    BindFlags.RenderTarget,

                                CPUAccessFlags =
                                    CpuAccessFlags.None,

                                MiscFlags =
                                    ResourceOptionFlags.None
                            });

                    // The depth texture uses the same sample count as the color texture, because
                    // Direct3D 11 requires bound color and depth targets to share one.
                    vehicleMsaaDepthTexture =
                        device.CreateTexture2D(
                            new Texture2DDescription
                            {
                                Width =
                                    (uint)width,

                                Height =
                                    (uint)height,

                                MipLevels =
                                    1,

                                ArraySize =
                                    1,

                                Format =
                                    Format.D32_Float,

                                SampleDescription =
                                    new SampleDescription(
                                        sampleCount,
                                        0),

                                Usage =
                                    ResourceUsage.Default,

                                BindFlags =
                                    BindFlags.DepthStencil,

                                CPUAccessFlags =
                                    CpuAccessFlags.None,

                                MiscFlags =
                                    ResourceOptionFlags.None
                            });

                    // Views are created last; an exception here is caught like a texture failure,
                    // so this sample count is dropped as well.
                    vehicleMsaaRenderTargetView =
                        device.CreateRenderTargetView(
                            vehicleMsaaColorTexture);

                    vehicleMsaaDepthView =
                        device.CreateDepthStencilView(
                            vehicleMsaaDepthTexture);

                    break;
                }
                catch (Exception exception)
                {
                    // Releases whatever this attempt managed to create before the next count is
                    // tried, so a partial pair never survives into rendering.
                    lastException =
                        exception;

                    vehicleMsaaDepthView?.Dispose();
                    vehicleMsaaDepthView =
                        null;

                    vehicleMsaaDepthTexture?.Dispose();
                    vehicleMsaaDepthTexture =
                        null;

                    vehicleMsaaRenderTargetView?.Dispose();
                    vehicleMsaaRenderTargetView =
                        null;

                    vehicleMsaaColorTexture?.Dispose();
                    vehicleMsaaColorTexture =
                        null;
                }
            }

            // Reached with nulls only when every sample count failed.
            if (vehicleMsaaColorTexture is null ||
                vehicleMsaaRenderTargetView is null ||
                vehicleMsaaDepthTexture is null ||
                vehicleMsaaDepthView is null)
            {
                // Reports the failure with the last creation error as the inner exception, so the
                // driver's reason is kept.
                throw new InvalidOperationException(
                    "Unable to create benchmark MSAA targets.",
                    lastException);
            }
        }

        /// <summary>
        /// Creates the two rasterizer states, the opaque blend state and the depth-off state. The
        /// depth-enabled state and the transparent blend state are created in
        /// CreateGeometryDepthTarget.
        /// </summary>
        private void CreateRenderStates()
        {
            // Solid fill with no culling. With depth clipping off, fragments beyond the near and
            // far planes are clamped to the depth range instead of being cut away, so geometry the
            // shaders push past depth 1 still draws.
            rasterizerStateNoCull =
                device.CreateRasterizerState(
                    new RasterizerDescription
                    {
                        CullMode =
                            CullMode.None,

                        FillMode =
                            FillMode.Solid,

                        FrontCounterClockwise =
                            false,

                        DepthClipEnable =
                            false,

                        ScissorEnable =
                            false,

                        MultisampleEnable =
                            false,

                        AntialiasedLineEnable =
                            false,

                        DepthBias =
                            0,

                        DepthBiasClamp =
                            0,

                        SlopeScaledDepthBias =
                            0
                    });

            // Same settings, except that depth clipping is on, so primitives are clipped at the
            // near and far planes.
            rasterizerStateScene5 =
                device.CreateRasterizerState(
                    new RasterizerDescription
                    {
                        CullMode =
                            CullMode.None,

                        FillMode =
                            FillMode.Solid,

                        FrontCounterClockwise =
                            false,

                        DepthClipEnable =
                            true,

                        ScissorEnable =
                            false,

                        MultisampleEnable =
                            false,

                        AntialiasedLineEnable =
                            false,

                        DepthBias =
                            0,

                        DepthBiasClamp =
                            0,

                        SlopeScaledDepthBias =
                            0
                    });

            // Preset with blending disabled and all color channels written; it is the default
            // blend state for each frame.
            opaqueBlendState =
                device.CreateBlendState(
                    BlendDescription.Opaque);

            // No depth test and no depth writes: every draw under this state lands, and the depth
            // buffer stays unchanged for draws that follow.
            depthDisabledState =
                device.CreateDepthStencilState(
                    new DepthStencilDescription
                    {
                        DepthEnable =
                            false,

                        DepthWriteMask =
                            DepthWriteMask.Zero,

                        DepthFunc =
                            ComparisonFunction.Always,

                        StencilEnable =
                            false
                    });
        }

        /// <summary>
        /// Creates the single-sample depth buffer, its view and its depth state, and also the
        /// alpha-over blend state.
        /// </summary>
        private void CreateGeometryDepthTarget()
        {
            // Single-sample, to match the back buffer it is bound with; its D32_Float format
            // matches the MSAA depth texture.
            geometryDepthTexture =
                device.CreateTexture2D(
                    new Texture2DDescription
                    {
                        Width = (uint)width,
                        Height = (uint)height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.D32_Float,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.DepthStencil,
                        CPUAccessFlags = CpuAccessFlags.None,
                        MiscFlags = ResourceOptionFlags.None
                    });

            // View cleared to 1.0 each frame in RenderFrame.
            geometryDepthView =
                device.CreateDepthStencilView(
                    geometryDepthTexture);

            // LessEqual with full writes. With depth cleared to 1.0, the nearest fragment wins,
            // and a fragment at exactly 1.0 still passes.
            geometryDepthState =
                device.CreateDepthStencilState(
                    new DepthStencilDescription
                    {
                        DepthEnable =
                            true,

                        DepthWriteMask =
                            DepthWriteMask.All,

                        DepthFunc =
                            ComparisonFunction.LessEqual,

                        StencilEnable =
                            false
                    });

            // Starts from an empty description, so only render target 0 gets blending; independent
            // blending stays off.
            var transparentBlend =
                new BlendDescription();

            // Standard alpha-over. Color is src × a + dst × (1 − a), and alpha is src + dst × (1 −
            // a). A glass fragment with alpha 0.008 therefore leaves 99.2% of what lies beneath
            // it.
            transparentBlend.RenderTarget[0] =
                new RenderTargetBlendDescription
                {
                    BlendEnable =
                        true,

                    SourceBlend =
                        Blend.SourceAlpha,

                    DestinationBlend =
                        Blend.InverseSourceAlpha,

                    BlendOperation =
                        BlendOperation.Add,

                    SourceBlendAlpha =
                        Blend.One,

                    DestinationBlendAlpha =
                        Blend.InverseSourceAlpha,

                    BlendOperationAlpha =
                        BlendOperation.Add,

                    RenderTargetWriteMask =
                        ColorWriteEnable.All
                };

            // Bound for the background quads, the glass crystal passes and the particle pass.
            transparentBlendState =
                device.CreateBlendState(
                    transparentBlend);
        }

        /// <summary>
        /// CPU copy of the HLSL BenchmarkBuffer: eight floats in declaration order, 32 bytes in
        /// total, which is a multiple of 16 as constant buffers require. The field order must stay
        /// the same as the cbuffer in both shader sources.
        /// </summary>
        [StructLayout(
            LayoutKind.Sequential)]
        private struct BenchmarkBufferData
        {
            /// <summary>
            /// Seconds into the current scene, not into the whole run.
            /// </summary>
            public float Time;
            /// <summary>
            /// Render width in pixels as a float; the shaders use it for the aspect ratio and
            /// screen UVs.
            /// </summary>
            public float ResolutionX;
            public float ResolutionY;
            /// <summary>
            /// 1 for Extreme and 0 for Standard; the shaders test it against 0.5.
            /// </summary>
            public float Mode;

            /// <summary>
            /// Scene number. The shader entry points compare it against 1.5, 2.5, 3.5 and 4.5 to
            /// pick a branch.
            /// </summary>
            public float Scene;
            /// <summary>
            /// Per-draw selector. Negative values pick full-screen backgrounds, and 0, 1 and 2 pick
            /// crystal batches or shells. Scene 4 stores its scene time here instead.
            /// </summary>
            public float ScenePass;
            /// <summary>
            /// Scene 4 stores its duration here, and the tunnel shader uses it to time its
            /// acceleration; other scenes leave it at 0.
            /// </summary>
            public float Padding0;
            public float Padding1;
        }

        /// <summary>
        /// Default-usage constant buffer with no CPU access, so its contents are set with
        /// UpdateSubresource before each draw.
        /// </summary>
        private void CreateBenchmarkBuffer()
        {
            // The size comes from the marshalled struct (32 bytes), so adding fields here resizes
            // the buffer automatically.
            var description =
                new BufferDescription
                {
                    ByteWidth =
                        (uint)Marshal.SizeOf<
                            BenchmarkBufferData>(),

                    Usage =
                        ResourceUsage.Default,

                    BindFlags =
                        BindFlags.ConstantBuffer,

                    CPUAccessFlags =
                        CpuAccessFlags.None
                };

            benchmarkConstantBuffer =
                device.CreateBuffer(
                    description);
        }

        /// <summary>
        /// Builds a linear, clamped sampler.
        /// </summary>
        private void CreateTextureSampler()
        {
            // Starts from the point/clamp preset and switches the filter to trilinear; the
            // addressing is set to clamp explicitly on all three axes.
            var description =
                SamplerDescription.PointClamp;

            description.Filter =
                Filter.MinMagMipLinear;

            description.AddressU =
                TextureAddressMode.Clamp;

            description.AddressV =
                TextureAddressMode.Clamp;

            description.AddressW =
                TextureAddressMode.Clamp;

            textureSampler =
                device.CreateSamplerState(
                    description);
        }

        /// <summary>
        /// Compiles the inline compute shader for cs_5_0 and creates it on the device.
        /// </summary>
        private void LoadComputeShader()
        {
            // Each 16 × 16 group hashes its thread and group ids into a seed and runs 20
            // (Standard) or 32 (Extreme) mixing steps, using a fixed bound of 32 and an early
            // break. Results go to groupshared memory. After the barrier each thread blends in a
            // neighbour at (groupIndex × 37 + 17) & 255; because 37 is odd, this maps the 256
            // slots one-to-one (0 reads 17, 1 reads 54). Out-of-range threads clamp their
            // coordinates so that all of them reach the barrier, and only in-range threads write.
            const string computeSource =
                """
cbuffer BenchmarkBuffer : register(b0)
{
    float Time;
    float ResolutionX;
    float ResolutionY;
    float Mode;

    float Scene;
    float ScenePass;
    float Padding0;
    float Padding1;
};

RWTexture2D<float4> Output : register(u0);

groupshared float4 SharedData[256];

uint Hash32(uint x)
{
    x ^= x >> 16;
    x *= 0x7feb352du;
    x ^= x >> 15;
    x *= 0x846ca68bu;
    x ^= x >> 16;
    return x;
}

[numthreads(16, 16, 1)]
void CSMain(
    uint3 dispatchId : SV_DispatchThreadID,
    uint3 groupId : SV_GroupID,
    uint groupIndex : SV_GroupIndex)
{
    uint width;
    uint height;

    Output.GetDimensions(width, height);

    // IMPORTANT: every thread in the group must reach
    // GroupMemoryBarrierWithGroupSync(). Do not return early here.
    bool inBounds =
        dispatchId.x < width &&
        dispatchId.y < height;

    uint2 safeId =
        min(
            dispatchId.xy,
            uint2(width - 1, height - 1));

    float2 p =
        (float2(safeId) + 0.5) /
        float2(width, height);

    uint seed =
        Hash32(
            dispatchId.x +
            dispatchId.y * width +
            groupId.x * 131u +
            groupId.y * 977u);

    float4 v =
        float4(
            p.x + 0.13,
            p.y + 0.27,
            frac((float)(seed & 65535u) / 65535.0 + 0.41),
            frac((float)((seed >> 8) & 65535u) / 65535.0 + 0.73));

    int loops =
        Mode > 0.5 ? 32 : 20;

    [loop]
    for (int i = 0; i < 32; i++)
    {
        if (i >= loops)
            break;

        float fi = (float)i;

        uint mixed =
            Hash32(
                seed +
                (uint)i * 747796405u +
                groupIndex * 2891336453u);

        float m =
            (float)(mixed & 1023u) /
            1023.0;

        v =
            mad(
                v,
                float4(
                    1.011 + m * 0.007,
                    1.017,
                    1.023,
                    1.029),
                float4(
                    0.011 + fi * 0.00017,
                    0.017 + m * 0.003,
                    0.023,
                    0.031));

        v =
            frac(
                v.yzwx +
                v.wxyz * 0.317 +
                float4(
                    m,
                    1.0 - m,
                    m * 0.5,
                    m * 0.25));
    }

    SharedData[groupIndex] =
        v;

    GroupMemoryBarrierWithGroupSync();

    uint neighbor =
        (groupIndex * 37u + 17u) & 255u;

    float4 n =
        SharedData[neighbor];

    float4 outValue =
        frac(
            v * 0.67 +
            n * 0.33 +
            float4(
                p,
                Time * 0.001,
                Mode * 0.01));

    if (inBounds)
    {
        Output[dispatchId.xy] =
            outValue;
    }
}
""";

            // Entry point CSMain, no macros, profile cs_5_0.
            byte[] bytecode =
                Compile(
                    computeSource,
                    "CSMain",
                    null,
                    "cs_5_0").ToArray();

            computeShader =
                device.CreateComputeShader(
                    bytecode);
        }

        /// <summary>
        /// Creates the 1024 × 1024 four-float texture, 16 MiB in total, with both a write view and
        /// a read view.
        /// </summary>
        private void CreateComputeTarget()
        {
            // Bound for both unordered access and shader resource, so one texture can be filled by
            // the compute pass and read afterwards.
            computeTexture =
                device.CreateTexture2D(
                    new Texture2DDescription
                    {
                        Width =
                            1024,

                        Height =
                            1024,

                        MipLevels =
                            1,

                        ArraySize =
                            1,

                        Format =
                            Format.R32G32B32A32_Float,

                        SampleDescription =
                            new SampleDescription(
                                1,
                                0),

                        Usage =
                            ResourceUsage.Default,

                        BindFlags =
                            BindFlags.UnorderedAccess |
                            BindFlags.ShaderResource,

                        CPUAccessFlags =
                            CpuAccessFlags.None,

                        MiscFlags =
                            ResourceOptionFlags.None
                    });

            computeUav =
                device.CreateUnorderedAccessView(
                    computeTexture);

            computeSrv =
                device.CreateShaderResourceView(
                    computeTexture);
        }

        /// <summary>
        /// Fills the compute texture in one dispatch. 64 × 64 groups of 16 × 16 threads cover
        /// exactly 1024 × 1024 texels, one thread each. It returns without doing anything if the
        /// shader, the write view or the constant buffer is missing.
        /// </summary>
        private void RunComputePass()
        {
            if (computeShader is null ||
                computeUav is null ||
                benchmarkConstantBuffer is null)
            {
                return;
            }

            // Clears pixel-shader slot 2 before the write view is bound, because Direct3D 11 does
            // not allow a resource to be bound as a shader input and as an unordered-access output
            // at the same time.
            context.PSSetShaderResource(
                2,
                null);

            context.CSSetShader(
                computeShader);

            // The compute shader reads Mode and Time from the same b0 buffer that the draws use.
            context.CSSetConstantBuffer(
                0,
                benchmarkConstantBuffer);

            context.CSSetUnorderedAccessView(
                0,
                computeUav);

            // A 64 × 64 × 1 dispatch with 16 × 16 threads per group gives 1024 threads on each
            // axis, which matches the texture size.
            context.Dispatch(
                64,
                64,
                1);

            // Unbinding the write view and the shader afterwards lets the texture be bound for
            // reading and leaves the compute stage empty for later work.
            context.CSSetUnorderedAccessView(
                0,
                null);

            context.CSSetShader(null);
        }

        /// <summary>
        /// Compiles VSMain and PSMain from the same source, so both stages share the helper
        /// functions and cbuffer declaration. Any failure is rethrown as InvalidOperationException
        /// with the compiler's message added.
        /// </summary>
        private void LoadShaders()
        {
            try
            {
                // Profile vs_5_0 with no macros; the pixel shader below uses ps_5_0.
                byte[] vertexBytecode =
                    Compile(
                        ShaderSource,
                        "VSMain",
                        null,
                        "vs_5_0").ToArray();

                byte[] pixelBytecode =
                    Compile(
                        ShaderSource,
                        "PSMain",
                        null,
                        "ps_5_0").ToArray();

                vertexShader =
                    device.CreateVertexShader(
                        vertexBytecode);

                pixelShader =
                    device.CreatePixelShader(
                        pixelBytecode);
            }
            catch (Exception exception)
            {
                // The original exception is kept as the inner exception, and its message is also
                // copied into the new one.
                throw new InvalidOperationException(
                    "Shader compilation failed: " +
                    exception.Message,
                    exception);
            }
        }

        /// <summary>
        /// Draws one frame for the current scene. It stops the run at the time limit, fills the
        /// constant buffer, resets the pipeline to a known state, issues the scene's draws
        /// (ScenePass is rewritten before each one), resolves multisampled scenes into the back
        /// buffer and presents.
        /// </summary>
        private void RenderFrame()
        {
            var time =
                stopwatch.Elapsed.TotalSeconds;

            // Time limit reached. Stop runs on this thread, so it skips the join and clears
            // running; RenderLoop then exits after this iteration, and nothing is drawn or
            // presented.
            if (durationSeconds > 0 &&
                time >= durationSeconds)
            {
                Stop(false);
                return;
            }

            // This delta is computed separately from RenderLoop's and feeds only the maxFps field.
            var delta =
                time -
                lastFrameTime;

            lastFrameTime =
                time;

            // A zero delta gives 0 instead of a division by zero.
            var frameFps =
                delta > 0
                    ? 1.0 / delta
                    : 0;

            if (frameFps > maxFps)
            {
                maxFps =
                    frameFps;
            }

            // The scene is read once, so the whole frame uses one scene even if a boundary passes
            // while it is being drawn.
            int scene =
                CurrentScene;

            // Time is the seconds into the current scene, so each scene's animation starts at 0.
            // Mode is 1 for Extreme and 0 for Standard. ScenePass and Padding0 start at 0 and are
            // overwritten before the draws that use other values.
            var benchmarkData =
                new BenchmarkBufferData
                {
                    Time =
                        (float)CurrentSceneElapsed,

                    ResolutionX =
                        width,

                    ResolutionY =
                        height,

                    Mode =
                        IsExtreme ? 1.0f : 0.0f,

                    Scene =
                        scene,

                    ScenePass =
                        0.0f,

                    Padding0 =
                        0.0f,

                    Padding1 =
                        0.0f
                };

            // The back buffer and the single-sample depth buffer are the default targets. Scenes 4
            // and 5 rebind to the MSAA pair and switch back before their resolve.
            context.OMSetRenderTargets(
                renderTargetView,
                geometryDepthView);

            // Scene 1's clear color equals the fog color that PSScene1 fades distant crystals
            // toward, so far crystals blend into the background.
            Color4 clearColor;

            if (scene == 1)
            {
                clearColor =
                    new Color4(
                        0.0025f,
                        0.0045f,
                        0.0100f,
                        1.0f);
            }
            else if (scene == 5)
            {
                // Lighter neutral terrain backdrop.
                clearColor =
                    new Color4(
                        0.018f,
                        0.026f,
                        0.040f,
                        1.0f);
            }
            else
            {
                // Darker backdrop for the remaining scenes.
                clearColor =
                    new Color4(
                        0.0015f,
                        0.0018f,
                        0.0040f,
                        1.0f);
            }

            // The clear color is also reused for the MSAA target in scene 4, so both targets start
            // from the same background.
            context.ClearRenderTargetView(
                renderTargetView,
                clearColor);

            if (geometryDepthView is not null)
            {
                // Depth is cleared to the far value 1.0, so the first fragment at any depth passes
                // the LessEqual test.
                context.ClearDepthStencilView(
                    geometryDepthView,
                    DepthStencilClearFlags.Depth,
                    1.0f,
                    0);
            }

            // The viewport and pipeline state are set again every frame, so whatever a scene or
            // scene renderer left bound does not carry over into the next frame.
            context.RSSetViewport(
                new Viewport(
                    0,
                    0,
                    width,
                    height));

            context.RSSetState(
                rasterizerStateNoCull);

            context.OMSetBlendState(
                opaqueBlendState);

            context.OMSetDepthStencilState(
                geometryDepthState);

            // No input layout and no vertex buffers: the vertex shader builds every position from
            // SV_VertexID and SV_InstanceID alone.
            context.IASetInputLayout(
                null);

            // Triangle lists, so each three consecutive vertex ids form one triangle in the
            // shader's index arithmetic.
            context.IASetPrimitiveTopology(
                PrimitiveTopology.TriangleList);

            context.VSSetShader(
                vertexShader);

            context.PSSetShader(
                pixelShader);

            // The same buffer goes to both stages, so the vertex and pixel branches see identical
            // Scene and ScenePass values.
            context.VSSetConstantBuffer(
                0,
                benchmarkConstantBuffer);

            context.PSSetConstantBuffer(
                0,
                benchmarkConstantBuffer);

            if (scene == 1)
            {
                // Scene 1:
                // 1. Full-screen procedural vortex background.
                // 2. Glass subdivided crystal system.

                context.OMSetBlendState(
                    transparentBlendState);

                context.OMSetDepthStencilState(
                    depthDisabledState);

                // ScenePass −1 makes VSScene1 emit a full-screen quad at depth 0.999 and PSScene1
                // return the vortex with partial alpha. Six vertices form the quad's two
                // triangles, blended over the clear color without touching depth.
                benchmarkData.ScenePass =
                    -1.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.DrawInstanced(
                    6,
                    1,
                    0,
                    0);

                benchmarkData.ScenePass =
                    0.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.OMSetBlendState(
                    opaqueBlendState);

                context.OMSetDepthStencilState(
                    geometryDepthState);

                // Split the same total instance budget across the two ScenePass
                // geometry shells.
                uint totalInstances =
                    (uint)(IsExtreme
                        ? 15000
                        : 5000);

                // 5000 splits into 2500 and 2500, and 15000 into 7500 and 7500. Computing the
                // second count by subtraction means an odd total would give the extra instance to
                // the second batch.
                uint firstInstanceCount =
                    totalInstances / 2;

                uint secondInstanceCount =
                    totalInstances - firstInstanceCount;

                benchmarkData.ScenePass =
                    0.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.OMSetBlendState(
                    opaqueBlendState);

                context.OMSetDepthStencilState(
                    geometryDepthState);

                // Faceted instances: small facets, RGB color per triangle.
                uint subdivision =
                    (uint)(IsExtreme ? 20 : 14);

                // 32 base faces (8 crown, 16 belt and 8 base triangles in GetTriangleVertex), each
                // cut into subdivision² triangles of 3 vertices. That gives 32 × 14 × 14 × 3 =
                // 18,816 vertices per instance in Standard and 32 × 20 × 20 × 3 = 38,400 in
                // Extreme. 14 and 20 must match the shader's scene 1 subdivision.
                uint wakeVertexCount =
                    32u *
                    subdivision *
                    subdivision *
                    3;

                // First batch with ScenePass 0. Glass is 0, so PSScene1 returns alpha 1, and these
                // crystals draw opaque with depth testing and depth writes.
                context.DrawInstanced(
                    wakeVertexCount,
                    firstInstanceCount,
                    0,
                    0);

                // Second batch with ScenePass 1. Glass above 0.5 makes PSScene1 output low alpha,
                // so these crystals are blended as glass without depth testing, over the
                // background and the opaque batch.
                benchmarkData.ScenePass =
                    1.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.OMSetBlendState(
                    transparentBlendState);

                context.OMSetDepthStencilState(
                    depthDisabledState);

                // The start instance location is firstInstanceCount, and the instance count is the
                // second half of the budget.
                context.DrawInstanced(
                    wakeVertexCount,
                    secondInstanceCount,
                    0,
                    firstInstanceCount);

                // Keep visible state isolated.
                context.OMSetBlendState(
                    opaqueBlendState);

                context.OMSetDepthStencilState(
                    geometryDepthState);
            }
            else if (scene == 2)
            {
                // ScenePass -2:
                // Dedicated background defocus pass.
                context.OMSetBlendState(
                    transparentBlendState);

                context.OMSetDepthStencilState(
                    depthDisabledState);

                // ScenePass −2 selects the scene 2 backdrop: a full-screen quad whose glow follows
                // the crystal color cycle 0.12 s later and darkens toward the edges.
                benchmarkData.ScenePass =
                    -2.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.DrawInstanced(
                    6,
                    1,
                    0,
                    0);

                benchmarkData.ScenePass =
                    1.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.OMSetBlendState(
                    opaqueBlendState);

                context.OMSetDepthStencilState(
                    geometryDepthState);

                context.OMSetBlendState(
                    transparentBlendState);

                context.OMSetDepthStencilState(
                    depthDisabledState);

                benchmarkData.ScenePass =
                    0.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                // 56 or 72 base faces: four per radial segment (one crown, two belt, one base)
                // with the shader's 14 or 18 segments.
                int sides =
                    IsExtreme ? 72 : 56;

                // Scene 2 uses the subdivided Wake mesh type
                // (1358 per side in Extreme, 593 in Standard).
                uint radialSegments =
                    (uint)(IsExtreme ? 1358 : 593);

                // The variable named radialSegments holds the per-face subdivision count that the
                // shader uses (593 or 1358). Triangles equal base faces × n²: 56 × 593² =
                // 19,692,344 in Standard and 72 × 1358² = 132,779,808 in Extreme. At three
                // vertices each, Extreme draws 398,339,424 vertices, which still fits in a uint.
                uint subdividedVertexCount =
                    (uint)sides *
                    radialSegments *
                    radialSegments;

                // Outermost crystal.
                benchmarkData.ScenePass =
                    0.0f;

                // Outer shell: ScenePass 0 gives scale 1.680 and a slow rotation; like the other
                // shells it is blended as glass with depth off.
                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.Draw(
                    subdividedVertexCount * 3,
                    0);

                // Middle crystal.
                benchmarkData.ScenePass =
                    1.0f;

                // Middle shell: ScenePass 1 gives scale 1.176 and a faster rotation in the
                // opposite direction.
                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                context.Draw(
                    subdividedVertexCount * 3,
                    0);

                // Interior crystal: Extreme only.
                if (IsExtreme)
                {
                    // Inner shell: ScenePass 2 gives scale 0.672, drawn only in Extreme, so
                    // Extreme draws three shells against Standard's two.
                    benchmarkData.ScenePass =
                        2.0f;

                    context.UpdateSubresource(
                        ref benchmarkData,
                        benchmarkConstantBuffer);

                    context.Draw(
                        subdividedVertexCount * 3,
                        0);
                }

                // Restore the default depth-write-enabled state before the
                // next benchmark scene.
                context.OMSetDepthStencilState(
                    geometryDepthState);
            }
            else if (scene == 3)
            {
                context.OMSetBlendState(
                    transparentBlendState);

                context.OMSetDepthStencilState(
                    depthDisabledState);

                benchmarkData.ScenePass =
                    2.0f;

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                // Draws 160,000 (Standard) or 420,000 (Extreme) instanced quads, one per particle,
                // at 6 vertices each. PSScene3 discards pixels outside the unit circle and outputs
                // alpha 1, so under this blend state each particle pixel replaces what lies under
                // it, in draw order.
                uint particleCount =
                    (uint)(IsExtreme
                        ? 420000
                        : 160000);

                context.DrawInstanced(
                    6,
                    particleCount,
                    0,
                    0);

                context.OMSetBlendState(
                    opaqueBlendState);

                context.OMSetDepthStencilState(
                    geometryDepthState);
            }
            else if (scene == 4)
            {
                // Scene 4: rendered into the MSAA target, then resolved.

                context.OMSetRenderTargets(
                    vehicleMsaaRenderTargetView,
                    vehicleMsaaDepthView);

                // The MSAA target is cleared with the frame's clear color, so the resolved image
                // starts from the same background as other scenes.
                context.ClearRenderTargetView(
                    vehicleMsaaRenderTargetView,
                    clearColor);

                context.ClearDepthStencilView(
                    vehicleMsaaDepthView,
                    DepthStencilClearFlags.Depth,
                    1.0f,
                    0);

                // Opaque blending with depth testing: the tunnel is drawn as solid geometry into
                // the multisampled depth buffer.
                context.OMSetBlendState(opaqueBlendState);
                context.OMSetDepthStencilState(geometryDepthState);

                // Scene 4 also sends its scene time in ScenePass; VSScene4 reads it as local time
                // for the forward travel.
                benchmarkData.ScenePass =
                    (float)CurrentSceneElapsed;

                // SceneDurations[3] is scene 4's 12 s, so the shader's acceleration runs from 1 s
                // to 12 s, a span of 11 s. At the end the travelled distance is 135 × 11 × (1 −
                // 0.5) = 742.5 units.
                benchmarkData.Padding0 =
                    (float)Math.Max(
                        1.0,
                        SceneDurations[3]);

                context.UpdateSubresource(
                    ref benchmarkData,
                    benchmarkConstantBuffer);

                // These three values must match VSScene4's sides, rings and subdivision, because
                // the shader decodes cell indices with the same constants.
                int energyTunnelSides =
                    IsExtreme ? 12 : 10;

                uint ringsInFlight =
                    (uint)(IsExtreme ? 3600 : 2200);

                uint tunnelSubdivision =
                    (uint)(IsExtreme ? 180 : 90);

                // Each cell is two triangles of three vertices: 10 × 2200 × 90 × 6 = 11,880,000
                // vertices in Standard and 12 × 3600 × 180 × 6 = 46,656,000 in Extreme.
                uint tunnelVertexCount =
                    (uint)energyTunnelSides *
                    ringsInFlight *
                    tunnelSubdivision *
                    2u *
                    3u;

                context.Draw(
                    tunnelVertexCount,
                    0);

                // The default targets are rebound, and then the MSAA color is averaged into buffer
                // 0. The two textures share size and R8G8B8A8_UNorm format, which the resolve
                // requires.
                context.OMSetRenderTargets(
                    renderTargetView,
                    geometryDepthView);

                context.ResolveSubresource(
                    backBufferTexture,
                    0,
                    vehicleMsaaColorTexture,
                    0,
                    Format.R8G8B8A8_UNorm);
            }
            else if (scene == 5)
            {
                // Scene 5 draws through the environment renderer rather than the embedded shader;
                // these states are the starting point it receives.
                context.OMSetBlendState(
                    opaqueBlendState);

                context.OMSetDepthStencilState(
                    geometryDepthState);
                // The first scene 5 frame builds the environment renderer. preparing stops
                // benchmark counting, and pausing the stopwatch stops scene time from advancing.
                // The finally block restarts the clock and re-bases both frame clocks even if
                // construction throws, so the wait is not measured as one long frame.
                if (environmentV2 == null)
                {
                    preparing = true;
                    preparingText = "PREPARING 3D RENDER TEST...";
                    stopwatch.Stop();
                    try
                    {
                        // Does nothing when the MSAA pair already exists, which InitializeDirect3D
                        // has already ensured.
                        CreateVehicleMsaaTargets();
                        environmentV2 = new GpuBenchmarkEnvironmentV2(
                            device,
                            context,
                            width,
                            height,
                            IsExtreme);
                    }
                    finally
                    {
                        stopwatch.Start();
                        preparing = false;
                        preparingText = "";
                        lastFrameTime = stopwatch.Elapsed.TotalSeconds;
                        lastFpsTime = lastFrameTime;
                    }
                }

                // Scene 5 renders into the MSAA pair, which is cleared here, and is then resolved
                // into the back buffer the same way as scene 4.
                context.OMSetRenderTargets(
                    vehicleMsaaRenderTargetView,
                    vehicleMsaaDepthView);

                context.ClearRenderTargetView(
                    vehicleMsaaRenderTargetView,
                    clearColor);

                context.ClearDepthStencilView(
                    vehicleMsaaDepthView,
                    DepthStencilClearFlags.Depth,
                    1.0f,
                    0);

                // Receives the scene-local time, so the environment's animation starts at 0 when
                // scene 5 begins.
                environmentV2.Render(
                    (float)CurrentSceneElapsed);

                context.OMSetRenderTargets(
                    renderTargetView,
                    geometryDepthView);

                context.ResolveSubresource(
                    backBufferTexture,
                    0,
                    vehicleMsaaColorTexture,
                    0,
                    Format.R8G8B8A8_UNorm);
            }
            else
            {
                        // Scene 6 uses the same lazy preparation as scene 5. If construction
                        // fails, the error and a timestamp are written to a text file in the
                        // application's base directory, and any error while writing that file is
                        // ignored. running turns false, so the loop exits, and the frame returns
                        // without presenting; the finally block still restarts the stopwatch.
                        if (memoryRenderer == null)
            {
                preparing = true;
                preparingText = "PREPARING MEMORY / VRAM TEST...";
                stopwatch.Stop();
                try
                {
                    memoryRenderer = new GpuBenchmarkMemoryRenderer(device, context, width, height, IsExtreme);
                }
                catch (Exception ex)
                {
                    try
                    {
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenroVio_MEMORY_CRASH.txt"),
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + Environment.NewLine + ex.ToString());
                    }
                    catch { }
                    running = false;
                    return;
                }
                finally
                {
                    stopwatch.Start();
                    preparing = false;
                    preparingText = "";
                    lastFrameTime = stopwatch.Elapsed.TotalSeconds;
                    lastFpsTime = lastFrameTime;
                }
            }

            // Scene 6 draws straight into the back buffer after clearing it to a dark blue, and
            // the renderer is handed the target view to draw into.
            context.OMSetRenderTargets(
                renderTargetView,
                geometryDepthView);

            context.ClearRenderTargetView(
                renderTargetView,
                new Color4(
                    0.0012f,
                    0.0028f,
                    0.0075f,
                    1.0f));

            memoryRenderer.Render(
                (float)CurrentSceneElapsed,
                renderTargetView);
            }

            // Sync interval 0 presents without waiting for vertical blank, so the frame rate is
            // not capped by the display refresh.
            swapChain.Present(0);
        }

        /// <summary>
        /// Stops the render loop and waits for it (unless called from the render thread itself),
        /// then releases views before their textures, the scene renderers and states, and the swap
        /// chain, context and device last. A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed =
                true;

            // Clears the loop flag directly instead of calling Stop, so the shutdown does not
            // depend on running having been true; the join below waits for the current frame to
            // finish before anything it uses is released.
            running =
                false;

            if (renderThread is not null &&
                renderThread.IsAlive &&
                !ReferenceEquals(
                    Thread.CurrentThread,
                    renderThread))
            {
                renderThread.Join();
            }

            // MSAA views are released before their textures, so no view outlives the resource it
            // refers to.
            vehicleMsaaDepthView?.Dispose();
            vehicleMsaaDepthTexture?.Dispose();
            vehicleMsaaRenderTargetView?.Dispose();
            vehicleMsaaColorTexture?.Dispose();

            renderTargetView?.Dispose();
            backBufferTexture?.Dispose();
            benchmarkConstantBuffer?.Dispose();
            textureSampler?.Dispose();
            computeSrv?.Dispose();
            computeUav?.Dispose();
            computeTexture?.Dispose();
            computeShader?.Dispose();
            vertexShader?.Dispose();
            pixelShader?.Dispose();
            rasterizerStateNoCull?.Dispose();
            rasterizerStateScene5?.Dispose();
            // The scene renderers were built on this device and context, so they are released
            // before the device and context are.
            environmentV2?.Dispose();
            memoryRenderer?.Dispose();
            opaqueBlendState?.Dispose();
            transparentBlendState?.Dispose();
            depthDisabledState?.Dispose();
            geometryDepthState?.Dispose();
            geometryDepthView?.Dispose();
            geometryDepthTexture?.Dispose();
            // The swap chain goes before the context and device that it was created from.
            swapChain?.Dispose();
            context?.Dispose();
            // The device is released last, after every object created from it.
            device?.Dispose();
        }
    }
}
