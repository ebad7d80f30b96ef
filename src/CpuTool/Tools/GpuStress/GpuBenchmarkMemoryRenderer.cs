/*
 * Keeps a ring of square RGBA32F textures on the GPU busy with compute passes, then draws a
 * full-screen visual that samples the first of them. The constructor compiles the shaders and
 * builds the fixed pipeline states. It then allocates the largest texture set the device accepts
 * from a fallback list and fills every texture with hashed noise. That order is required, because
 * filling dispatches the compute shader through the constant buffer. Each Render call rewrites
 * every texture from the next three in the ring, adds to the synthetic score, and then draws. One
 * constant buffer, laid out by MemoryConstants, is shared by the compute and pixel shaders and is
 * rewritten before every dispatch and draw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace CpuTool.Tools.GpuStress;

/// <summary>
/// Scene 6: continuous VRAM pressure using UAV writes and shader-resource reads.
/// </summary>
internal sealed class GpuBenchmarkMemoryRenderer : IDisposable
{
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private readonly int outputWidth;
    private readonly int outputHeight;
    private readonly bool extreme;

    /// <summary>
    /// Parallel lists: index i in textures, srvs and uavs always refers to the same texture,
    /// because all three are appended together and cleared together.
    /// </summary>
    private readonly List<ID3D11Texture2D> textures = new();
    private readonly List<ID3D11ShaderResourceView> srvs = new();
    private readonly List<ID3D11UnorderedAccessView> uavs = new();

    private ID3D11ComputeShader? memoryShader;
    private ID3D11VertexShader? visualVertexShader;
    private ID3D11PixelShader? visualPixelShader;
    private ID3D11Buffer? constantBuffer;
    private ID3D11SamplerState? sampler;
    private ID3D11BlendState? opaqueBlend;
    private ID3D11DepthStencilState? depthOff;
    private ID3D11RasterizerState? rasterizer;

    /// <summary>
    /// Side length in texels of every texture in the set; it is also sent to the shaders as both
    /// Width and Height and used to size dispatches.
    /// </summary>
    private uint textureSize;
    /// <summary>
    /// Number of textures actually allocated; Render relies on at least four, so the three read
    /// slots i+1, i+2 and i+3 (mod count) never coincide with the written texture i.
    /// </summary>
    private int activeTextureCount;
    /// <summary>
    /// Advanced by a fixed step with wrap-around on each Render, so every frame hashes with a
    /// different seed.
    /// </summary>
    private uint frameSeed = 1u;
    private bool disposed;

    /// <summary>Approximate resident RGBA32F working-set size.</summary>
    public long ResidentWorkingSetBytes => (long)textureSize * textureSize * 16L * activeTextureCount;

    /// <summary>
    /// Grows by a fixed amount per rendered frame once localTime reaches 0.75, so the score counts
    /// frames rather than timing any GPU work; MemoryScore rounds it to the nearest integer.
    /// </summary>
    private double memoryScoreAccumulator;
    public int MemoryScore => (int)Math.Round(memoryScoreAccumulator);

    public GpuBenchmarkMemoryRenderer(ID3D11Device device, ID3D11DeviceContext context, int width, int height, bool extreme)
    {
        this.device = device;
        this.context = context;
        outputWidth = width;
        outputHeight = height;
        this.extreme = extreme;
        // InitializeWorkingSet dispatches memoryShader through constantBuffer into the allocated
        // textures, so the shaders, buffer and working set must all exist before it runs.
        CreateShaders();
        CreateStates();
        CreateWorkingSetWithFallback();
        InitializeWorkingSet();
    }

    /// <summary>
    /// Compute kernel selected by Operation: 0 fills the output with hashed noise, each byte of the
    /// hash becoming one channel in 0..1; 1 copies A; 2 writes frac(A + Scalar*B + C/32); any other
    /// value reads A at a hashed pseudo-random texel and mixes it 83/17 with B at the same texel.
    /// The bounds check discards threads of the last 16x16 groups that fall past the texture edge.
    /// </summary>
    private const string ComputeSource = @"
cbuffer MemoryConstants : register(b0)
{
    uint Width;
    uint Height;
    uint Seed;
    uint Operation;
    float Time;
    float Scalar;
    float Extreme;
    float Padding;
};

Texture2D<float4> A : register(t0);
Texture2D<float4> B : register(t1);
Texture2D<float4> C : register(t2);
RWTexture2D<float4> OutTex : register(u0);

uint Hash32(uint x)
{
    x ^= x >> 16;
    x *= 0x7feb352du;
    x ^= x >> 15;
    x *= 0x846ca68bu;
    x ^= x >> 16;
    return x;
}

[numthreads(16,16,1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= Width || id.y >= Height)
        return;

    uint2 p = id.xy;

    if (Operation == 0u)
    {
        uint h = Hash32(p.x + p.y * Width + Seed);
        float4 v = float4(
            (h & 255u) / 255.0,
            ((h >> 8) & 255u) / 255.0,
            ((h >> 16) & 255u) / 255.0,
            ((h >> 24) & 255u) / 255.0);
        OutTex[p] = v;
        return;
    }

    if (Operation == 1u)
    {
        OutTex[p] = A.Load(int3(p, 0));
        return;
    }

    if (Operation == 2u)
    {
        float4 av = A.Load(int3(p, 0));
        float4 bv = B.Load(int3(p, 0));
        float4 cv = C.Load(int3(p, 0));
        OutTex[p] = frac(av + Scalar * bv + cv * 0.03125);
        return;
    }

    uint linearIndex = p.x + p.y * Width;
    uint h0 = Hash32(linearIndex ^ Seed);
    uint h1 = Hash32(h0 + 0x9e3779b9u);
    uint2 q = uint2(h0 % Width, h1 % Height);
    float4 g = A.Load(int3(q, 0));
    float4 local = B.Load(int3(p, 0));
    OutTex[p] = frac(g * 0.83 + local * 0.17);
}
";

    /// <summary>
    /// The vertex stage builds one oversized triangle from SV_VertexID alone: ids 0, 1 and 2 give
    /// UV (0,0), (2,0), (0,2) and clip positions (-1,1), (3,1), (-1,-3), covering the screen
    /// without a vertex buffer. The pixel stage scrolls the memory texture with Time, uses its
    /// channels to modulate a procedural grid, rings, cells and streams, and tone-maps with 1 -
    /// exp(-col) so colours stay below one.
    /// </summary>
    private const string VisualSource = @"
cbuffer MemoryConstants : register(b0)
{
    uint Width;
    uint Height;
    uint Seed;
    uint Operation;
    float Time;
    float Scalar;
    float Extreme;
    float Padding;
};

Texture2D<float4> MemoryData : register(t0);
SamplerState Samp : register(s0);

struct VSOut
{
    float4 Position : SV_POSITION;
    float2 UV : TEXCOORD0;
};

VSOut VSMain(uint id : SV_VertexID)
{
    VSOut o;
    float2 p = float2((id << 1) & 2, id & 2);
    o.UV = p;
    o.Position = float4(p * float2(2,-2) + float2(-1,1), 0, 1);
    return o;
}

float hash21(float2 p)
{
    p = frac(p * float2(123.34, 456.21));
    p += dot(p, p + 45.32);
    return frac(p.x * p.y);
}

float4 PSMain(VSOut i) : SV_TARGET
{
    float2 uv = i.UV;
    float2 centered = uv * 2.0 - 1.0;
    centered.x *= 1.7777778;

    float4 mem = MemoryData.SampleLevel(Samp, frac(uv + float2(Time * 0.004, -Time * 0.002)), 0);

    // Deep blue digital chamber.
    float vignette = saturate(1.15 - dot(centered, centered) * 0.28);
    float3 col = float3(0.002, 0.008, 0.022) * vignette;

    // Perspective data grid.
    float2 gp = centered;
    float z = abs(gp.y) + 0.16;
    float2 gridUv = float2(gp.x / z, 1.0 / z + Time * 0.55);
    float2 grid = abs(frac(gridUv * float2(3.0, 0.55)) - 0.5) / max(fwidth(gridUv * float2(3.0, 0.55)), 0.0001);
    float scanLine = 1.0 - saturate(min(grid.x, grid.y));
    scanLine *= smoothstep(1.15, 0.05, abs(gp.y));
    col += float3(0.015, 0.18, 0.34) * scanLine * (0.45 + mem.b * 0.65);

    // Central memory core: segmented counter-rotating memory layers.
    // Keep the existing cyan/blue palette and the perspective grid.
    float r = length(centered);
    float a = atan2(centered.y, centered.x);
    float pulse = 0.5 + 0.5 * sin(Time * 2.2 + mem.r * 6.2831);

    float segA = smoothstep(0.18, 0.72, 0.5 + 0.5 * sin(a * 20.0 - Time * 2.7));
    float segB = smoothstep(0.22, 0.78, 0.5 + 0.5 * sin(a * 28.0 + Time * 2.1 + 0.8));
    float segC = smoothstep(0.20, 0.76, 0.5 + 0.5 * sin(a * 38.0 - Time * 1.55 + mem.b * 2.0));

    float ring1 = exp(-abs(r - (0.235 + mem.g * 0.010)) * 135.0) * segA;
    float ring2 = exp(-abs(r - 0.335) * 150.0) * segB;
    float ring3 = exp(-abs(r - 0.445) * 165.0) * segC;

    // Small inner core instead of the previous dominant full ring.
    float coreEdge = exp(-abs(r - 0.135) * 115.0);
    float coreFill = exp(-r * 12.0) * (0.20 + 0.18 * pulse);

    col += float3(0.05, 0.55, 0.95) * ring1 * (0.65 + pulse * 0.45);
    col += float3(0.02, 0.30, 0.72) * ring2 * 0.75;
    col += float3(0.12, 0.72, 1.00) * ring3 * 0.52;
    col += float3(0.04, 0.42, 0.82) * coreEdge * 0.55;
    col += float3(0.01, 0.18, 0.40) * coreFill;

    // Dense data cells. Extreme visibly increases density without changing palette.
    float density = lerp(95.0, 145.0, Extreme);
    float2 cellUv = centered * density;
    float2 cellId = floor(cellUv);
    float2 cellF = frac(cellUv) - 0.5;
    float rnd = hash21(cellId + floor(Time * 5.0));
    float spark = smoothstep(0.10, 0.0, length(cellF));
    spark *= step(0.965 - Extreme * 0.012, rnd);
    spark *= smoothstep(1.15, 0.20, r);
    col += float3(0.10, 0.62, 1.0) * spark * (0.5 + mem.a);

    // Vertical streams from the memory core.
    float stream = pow(saturate(1.0 - abs(centered.x) * 5.5), 10.0);
    stream *= 0.35 + 0.65 * sin(centered.y * 95.0 - Time * 9.0 + mem.r * 5.0) * 0.5 + 0.5;
    col += float3(0.02, 0.28, 0.62) * stream * 0.7;

    // Controlled glow, no white clipping.
    col = 1.0 - exp(-col * 1.35);
    col = pow(saturate(col), 0.92);
    return float4(col, 1.0);
}
";

    private void CreateShaders()
    {
        ReadOnlyMemory<byte> cs = Compiler.Compile(ComputeSource, "CSMain", null, "cs_5_0");
        memoryShader = device.CreateComputeShader(cs.Span);
        ReadOnlyMemory<byte> vs = Compiler.Compile(VisualSource, "VSMain", null, "vs_5_0");
        ReadOnlyMemory<byte> ps = Compiler.Compile(VisualSource, "PSMain", null, "ps_5_0");
        visualVertexShader = device.CreateVertexShader(vs.Span);
        visualPixelShader = device.CreatePixelShader(ps.Span);
        // Sized from MemoryConstants: eight 4-byte fields make 32 bytes, a multiple of 16 as D3D11
        // requires for constant buffers.
        constantBuffer = device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<MemoryConstants>(), BindFlags.ConstantBuffer, ResourceUsage.Default));
    }

    private void CreateStates()
    {
        // Starts from the point/clamp preset and overrides the filter and all addressing to linear
        // and wrap, so linear filtering at the seam of the frac-scrolled coordinates blends across
        // to the opposite edge instead of clamping.
        SamplerDescription sDesc = SamplerDescription.PointClamp;
        sDesc.Filter = Filter.MinMagMipLinear;
        sDesc.AddressU = TextureAddressMode.Wrap;
        sDesc.AddressV = TextureAddressMode.Wrap;
        sDesc.AddressW = TextureAddressMode.Wrap;
        sampler = device.CreateSamplerState(sDesc);
        opaqueBlend = device.CreateBlendState(BlendDescription.Opaque);
        // Depth is neither tested nor written, because the visual is a single full-screen triangle
        // and no depth view is bound.
        depthOff = device.CreateDepthStencilState(new DepthStencilDescription
        {
            DepthEnable = false,
            DepthWriteMask = DepthWriteMask.Zero,
            DepthFunc = ComparisonFunction.Always,
            StencilEnable = false
        });
        // Culling is off, so the full-screen triangle is drawn whatever its winding.
        rasterizer = device.CreateRasterizerState(new RasterizerDescription
        {
            CullMode = CullMode.None,
            FillMode = FillMode.Solid,
            FrontCounterClockwise = false,
            DepthClipEnable = true,
            ScissorEnable = false,
            MultisampleEnable = false,
            AntialiasedLineEnable = false
        });
    }

    private void CreateWorkingSetWithFallback()
    {
        // Entries are tried from largest to smallest as (side length, texture count). At 16 bytes
        // per texel the first extreme entry needs 2048*2048*16*8 = 536,870,912 bytes, and the last
        // entry, 1024 with 4 textures, needs 67,108,864. Every entry has at least four textures,
        // which Render needs.
        var candidates = extreme
            ? new[] { (2048u, 8), (2048u, 6), (2048u, 4), (1536u, 4), (1024u, 4) }
            : new[] { (2048u, 4), (1536u, 4), (1024u, 4) };

        Exception? lastException = null;
        foreach (var candidate in candidates)
        {
            try
            {
                // Clears whatever a previous attempt left behind; on the first attempt the lists
                // are empty and this does nothing.
                ReleaseWorkingSet();
                textureSize = candidate.Item1;
                activeTextureCount = candidate.Item2;
                for (int i = 0; i < activeTextureCount; i++)
                {
                    ID3D11Texture2D texture = device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = textureSize,
                        Height = textureSize,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Format.R32G32B32A32_Float,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                        CPUAccessFlags = CpuAccessFlags.None,
                        MiscFlags = ResourceOptionFlags.None
                    });
                    textures.Add(texture);
                    // Each texture gets both views, because it is read as a shader resource in
                    // some dispatches and written through its UAV in others.
                    srvs.Add(device.CreateShaderResourceView(texture));
                    uavs.Add(device.CreateUnorderedAccessView(texture));
                }
                // The first candidate whose textures and views all allocate is kept, and no
                // smaller candidate is tried.
                return;
            }
            catch (Exception ex)
            {
                // A failure anywhere in a candidate releases its partial set before the next,
                // smaller one is tried; if every candidate fails, the last error becomes the inner
                // exception.
                lastException = ex;
                ReleaseWorkingSet();
            }
        }
        throw new InvalidOperationException("Unable to allocate the Scene 6 VRAM working set.", lastException);
    }

    private void InitializeWorkingSet()
    {
        // Each texture gets Operation 0 noise from its own seed (texture 1, for example, uses
        // 0x1234 + 977), and its UAV is unbound after each dispatch.
        context.CSSetShader(memoryShader!);
        context.CSSetConstantBuffer(0, constantBuffer!);
        for (int i = 0; i < activeTextureCount; i++)
        {
            UpdateConstants(0, 0x1234u + (uint)(i * 977), 0);
            context.CSSetUnorderedAccessView(0, uavs[i]);
            DispatchFullTexture();
            context.CSSetUnorderedAccessView(0, null);
        }
        context.CSSetShader(null);
    }

    public void Render(float localTime, ID3D11RenderTargetView renderTarget)
    {
        // Does nothing after Dispose or with fewer than four textures, since each dispatch reads
        // three textures other than the one it writes.
        if (disposed || activeTextureCount < 4) return;

        frameSeed = unchecked(frameSeed + 747796405u);
        context.CSSetShader(memoryShader!);
        context.CSSetConstantBuffer(0, constantBuffer!);

        // Extreme mode runs four full rounds over the ring per frame; normal mode runs one.
        int passes = extreme ? 4 : 1;
        for (int pass = 0; pass < passes; pass++)
        {
            for (int i = 0; i < activeTextureCount; i++)
            {
                // Texture i is written from the next three in ring order; with four textures, i =
                // 3 reads textures 0, 1 and 2.
                int j = (i + 1) % activeTextureCount;
                int k = (i + 2) % activeTextureCount;
                int l = (i + 3) % activeTextureCount;
                // Extreme mode uses the random gather (3) whenever i + pass is odd; otherwise
                // multiples of three copy (1) and the rest blend (2). With four textures, normal
                // mode copies into 0 and 3 and blends into 1 and 2; extreme pass 0 copies into 0,
                // gathers into 1 and 3, and blends into 2.
                uint operation = extreme && (i + pass) % 2 != 0 ? 3u : ((i + pass) % 3 == 0 ? 1u : 2u);
                // The seed mixes pass and texture index, so each dispatch within a frame hashes
                // differently.
                UpdateConstants(localTime, frameSeed + (uint)(pass * 131 + i), operation);
                context.CSSetShaderResource(0, srvs[j]);
                context.CSSetShaderResource(1, srvs[k]);
                context.CSSetShaderResource(2, srvs[l]);
                context.CSSetUnorderedAccessView(0, uavs[i]);
                DispatchFullTexture();
                // D3D11 cannot bind one resource for reading and writing at the same time, and the
                // next iteration writes texture j, which is bound here in read slot 0. Unbinding
                // every slot after each dispatch keeps the two kinds of binding apart.
                context.CSSetUnorderedAccessView(0, null);
                context.CSSetShaderResource(0, null);
                context.CSSetShaderResource(1, null);
                context.CSSetShaderResource(2, null);
            }
        }
        context.CSSetShader(null);

        // Count a synthetic memory score after the startup transition has completed.
        if (localTime >= 0.75f)
            memoryScoreAccumulator += extreme ? 3.2 : 0.4;

        context.OMSetRenderTargets(renderTarget);
        context.OMSetBlendState(opaqueBlend);
        context.OMSetDepthStencilState(depthOff);
        context.RSSetState(rasterizer);
        context.RSSetViewport(new Viewport(0, 0, outputWidth, outputHeight, 0, 1));
        // No input layout or vertex buffer is needed; the three vertices come from SV_VertexID in
        // VSMain.
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        // The pixel shader ignores Operation; this update carries the frame's Time and the Extreme
        // flag to PSMain.
        UpdateConstants(localTime, frameSeed, 4);
        context.VSSetShader(visualVertexShader);
        context.PSSetShader(visualPixelShader);
        context.PSSetConstantBuffer(0, constantBuffer!);
        // Only texture 0 is displayed; it is unbound after the draw so that the next frame's
        // compute pass can write it through its UAV.
        context.PSSetShaderResource(0, srvs[0]);
        context.PSSetSampler(0, sampler!);
        context.Draw(3, 0);
        context.PSSetShaderResource(0, null);
    }

    /// <summary>
    /// Rewrites the whole constant buffer. Width and Height are both textureSize because every
    /// texture is square.
    /// </summary>
    private void UpdateConstants(float time, uint seed, uint operation)
    {
        MemoryConstants constants = new()
        {
            Width = textureSize,
            Height = textureSize,
            Seed = seed,
            Operation = operation,
            Time = time,
            Scalar = 1.6180339f,
            Extreme = extreme ? 1.0f : 0.0f,
            Padding = 0
        };
        context.UpdateSubresource(in constants, constantBuffer!);
    }

    private void DispatchFullTexture()
    {
        // Rounds up to whole 16x16 groups: 2048 gives 128 groups per axis and 1536 gives 96; the
        // shader's bounds check drops any overhanging threads.
        uint groups = (textureSize + 15u) / 16u;
        context.Dispatch(groups, groups, 1);
    }

    private void ReleaseWorkingSet()
    {
        // Views are released before the texture they refer to, and the lists are cleared so that a
        // later allocation attempt or Dispose starts from empty.
        foreach (var u in uavs) u?.Dispose();
        foreach (var s in srvs) s?.Dispose();
        foreach (var t in textures) t?.Dispose();
        uavs.Clear();
        srvs.Clear();
        textures.Clear();
    }

    public void Dispose()
    {
        // The flag turns a second call into a no-op and makes later Render calls return early;
        // every slot this class uses is unbound before the views are released, so the context no
        // longer holds them.
        if (disposed) return;
        disposed = true;
        context.CSSetUnorderedAccessView(0, null);
        context.CSSetShaderResource(0, null);
        context.CSSetShaderResource(1, null);
        context.CSSetShaderResource(2, null);
        context.PSSetShaderResource(0, null);
        ReleaseWorkingSet();
        rasterizer?.Dispose();
        depthOff?.Dispose();
        opaqueBlend?.Dispose();
        sampler?.Dispose();
        constantBuffer?.Dispose();
        visualPixelShader?.Dispose();
        visualVertexShader?.Dispose();
        memoryShader?.Dispose();
    }

    /// <summary>
    /// Field order and sizes must match the HLSL MemoryConstants cbuffer, since the shaders read it
    /// by offset; Padding fills out the second 16-byte row.
    /// </summary>
    private struct MemoryConstants
    {
        public uint Width;
        public uint Height;
        public uint Seed;
        public uint Operation;
        public float Time;
        public float Scalar;
        public float Extreme;
        public float Padding;
    }
}
