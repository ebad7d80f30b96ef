/*
 * Loads a vehicle mesh, its materials and its textures from a binary asset into Direct3D 11
 * resources, then draws it each frame as a slowly rotating, lit model for a GPU stress scene. The
 * constructor runs CreateResources, which first calls LoadMesh to fill the subset, material and
 * texture lists and to build the fit matrix, then compiles the embedded HLSL and creates the
 * pipeline states. Render binds that pipeline and draws the opaque subsets, then the alpha-blended
 * ones, then repeats the opaque draws several more times against the existing depth buffer. Each
 * draw goes through DrawMaterialSubset, which binds textures and uploads per-draw constants into
 * one shared constant buffer. After Dispose, Render returns without drawing.
 */
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using BmpBitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using BmpBitmapImage = System.Windows.Media.Imaging.BitmapImage;
using D3DBlend = Vortice.Direct3D11.Blend;
using D3DBlendOp = Vortice.Direct3D11.BlendOperation;
using D3DBox = Vortice.Mathematics.Box;
using D3DFilter = Vortice.Direct3D11.Filter;
using D3DTextureAddressMode = Vortice.Direct3D11.TextureAddressMode;
using DxgiFormat = Vortice.DXGI.Format;

namespace CpuTool.Tools.GpuStress;

internal sealed class GpuBenchmarkEnvironmentV2 : IDisposable
{
    /// <summary>
    /// One vertex as stored in the mesh file and in the vertex buffer: 3 + 3 + 2 floats, 32 bytes.
    /// Position starts at byte 0, Normal at 12 and UV at 24, matching the input layout offsets and
    /// the stride passed to IASetVertexBuffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MeshVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 UV;
    }

    /// <summary>
    /// Per-draw constants copied byte for byte into the cbuffer DrawBuffer, so the field order must
    /// match the HLSL declaration. Two 64-byte matrices plus five Vector4 values give 208 bytes, a
    /// multiple of 16 as constant buffers require. CameraTime carries the eye position in xyz and
    /// the animation time in w; LightMode carries the point light position in xyz and the extreme
    /// flag in w.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DrawConstants
    {
        public Matrix4x4 World;
        public Matrix4x4 WorldViewProjection;
        public Vector4 CameraTime;
        public Vector4 LightMode;
        public Vector4 BaseColor;
        public Vector4 MaterialParams;
        public Vector4 Emissive;
    }

    /// <summary>
    /// A run of indices drawn with a single material: IndexCount indices starting at StartIndex in
    /// the index buffer. Render skips subsets with zero indices or a MaterialIndex outside the
    /// materials list.
    /// </summary>
    private sealed class Subset
    {
        public uint StartIndex;
        public uint IndexCount;
        public int MaterialIndex;
    }

    /// <summary>
    /// Material values read from the mesh file. BaseTexture and NormalTexture are indices into the
    /// textures list; any index outside that list means no texture is bound for that slot.
    /// </summary>
    private sealed class MaterialData
    {
        public Vector4 BaseColor;
        public float Metallic;
        public float Roughness;
        public Vector3 Emissive;
        public int AlphaMode;
        public int BaseTexture;
        public int NormalTexture;
    }

    /// <summary>
    /// Supplied by the caller and not disposed here; only the objects this class creates are
    /// released in Dispose.
    /// </summary>
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    /// <summary>
    /// Used only to compute the projection aspect ratio in Render.
    /// </summary>
    private readonly int width;
    private readonly int height;
    /// <summary>
    /// Selects the heavier setting: 64 instead of 8 opaque passes per frame, and LightMode.w = 1,
    /// which switches the shader to its extreme lighting and contrast constants.
    /// </summary>
    private readonly bool extreme;

    /// <summary>
    /// Created once by CreateResources or LoadMesh and reused by every frame until Dispose.
    /// </summary>
    private ID3D11VertexShader vertexShader;
    private ID3D11PixelShader pixelShader;
    private ID3D11Buffer vertexBuffer;
    private ID3D11Buffer indexBuffer;
    private ID3D11InputLayout inputLayout;
    private ID3D11Buffer constantBuffer;
    private ID3D11RasterizerState rasterizerState;
    private ID3D11BlendState opaqueBlendState;
    private ID3D11BlendState transparentBlendState;
    private ID3D11DepthStencilState depthWriteState;
    private ID3D11DepthStencilState depthReadState;
    private ID3D11SamplerState samplerState;

    /// <summary>
    /// Set by Dispose so that a second Dispose and any later Render call return immediately.
    /// </summary>
    private bool disposed;

    private readonly List<Subset> subsets = new();
    private readonly List<MaterialData> materials = new();
    /// <summary>
    /// One entry per texture name in the mesh file, in file order, with null where the file was
    /// missing, so material texture indices still line up with the names.
    /// </summary>
    private readonly List<ID3D11ShaderResourceView?> textures = new();
    private int floorMaterialIndex = -1;

    /// <summary>
    /// Bounds of the mesh after conversion to Y-up, filled by LoadMesh.
    /// </summary>
    private Vector3 diagnosticBoundsMin;
    private Vector3 diagnosticBoundsMax;
    private Vector3 diagnosticBoundsSize;
    private Vector3 diagnosticBoundsCenter;
    /// <summary>
    /// Maps raw mesh coordinates into the scene: Z-up to Y-up, pivot moved to the origin, then
    /// uniform scaling. Stays at identity when the mesh has no vertices.
    /// </summary>
    private Matrix4x4 diagnosticVehicleFit = Matrix4x4.Identity;
    /// <summary>
    /// Uniform scale that makes the longest side of the converted bounds 9 scene units; remains 1
    /// for an empty or degenerate mesh.
    /// </summary>
    private float diagnosticAutoScale = 1.0f;

    // ===================== SHADER =====================

    private const string ShaderSource = @"
struct MeshVertex
{
    float3 Position;
    float3 Normal;
    float2 UV;
};

Texture2D BaseTexture : register(t0);
Texture2D NormalTexture : register(t1);
SamplerState LinearSampler : register(s0);

cbuffer DrawBuffer : register(b0)
{
    row_major float4x4 World;
    row_major float4x4 WorldViewProjection;
    float4 CameraTime;
    float4 LightMode;
    float4 BaseColor;
    float4 MaterialParams;
    float4 Emissive;
};

struct VSOut
{
    float4 Position : SV_POSITION;
    float3 WorldPos : TEXCOORD0;
    float3 Normal : TEXCOORD1;
    float2 UV : TEXCOORD2;
};

VSOut VSMain(
    float3 position : POSITION,
    float3 normal : NORMAL,
    float2 uv : TEXCOORD0)
{
    VSOut o;

    float4 wp =
        mul(
            float4(
                position,
                1.0),
            World);

    o.Position =
        mul(
            float4(
                position,
                1.0),
            WorldViewProjection);

    o.WorldPos =
        wp.xyz;

    o.Normal =
        normalize(
            mul(
                float4(
                    normal,
                    0.0),
                World).xyz);

    o.UV =
        uv;

    return o;
}

float hash12(float2 p)
{
    float3 p3 =
        frac(
            float3(
                p.x,
                p.y,
                p.x) *
            0.1031);

    p3 +=
        dot(
            p3,
            p3.yzx + 33.33);

    return
        frac(
            (p3.x + p3.y) *
            p3.z);
}

float3 EnvironmentColor(float3 r)
{
    float t =
        saturate(
            r.y * 0.5 +
            0.5);

    float3 low =
        float3(
            0.025,
            0.030,
            0.038);

    float3 high =
        float3(
            0.38,
            0.46,
            0.60);

    float3 c =
        lerp(
            low,
            high,
            pow(
                t,
                0.72));

    // Warm vertical studio strips.
    float stripA =
        pow(
            saturate(
                1.0 -
                abs(
                    r.x * 2.1 +
                    r.z * 0.55 -
                    0.35)),
            28.0);

    float stripB =
        pow(
            saturate(
                1.0 -
                abs(
                    r.x * 1.7 -
                    r.z * 0.8 +
                    0.50)),
            34.0);

    c +=
        stripA *
        float3(
            1.10,
            0.58,
            0.22) *
        1.35;

    c +=
        stripB *
        float3(
            0.35,
            0.58,
            1.05) *
        0.85;

    return c;
}

float3 ExtraPixelWork(
    float3 color,
    float3 n,
    float3 v,
    float3 wp,
    float rough,
    float mode)
{
    // Scene 5 should be loaded by the actual vehicle rendering/material,
    // not by a hidden hundreds-of-iterations pixel loop.
    // Keep only inexpensive, visible micro-surface work.
    float3 r = reflect(-v, n);
    float3 env = EnvironmentColor(r);

    float micro =
        0.5 +
        0.5 * sin(
            wp.x * 18.7 +
            wp.y * 13.1 +
            wp.z * 16.3);

    color +=
        env *
        micro *
        (1.0 - rough) *
        (mode > 0.5 ? 0.030 : 0.018);

    return color;
}

float4 PSMain(VSOut input) : SV_TARGET
{
    float3 n =
        normalize(
            input.Normal);

    float3 v =
        normalize(
            CameraTime.xyz -
            input.WorldPos);

    float3 lightVector =
        LightMode.xyz -
        input.WorldPos;

    float lightDistance =
        max(
            length(lightVector),
            0.001);

    float3 l =
        lightVector /
        lightDistance;

    float3 h =
        normalize(
            l +
            v);

    float4 texel =
        BaseTexture.Sample(
            LinearSampler,
            input.UV);

    // Missing texture SRV reads black. Use texture only when it visibly exists.
    float texEnergy =
        texel.r +
        texel.g +
        texel.b +
        texel.a;

    float4 albedo4 =
        BaseColor;

    if (texEnergy > 0.001)
        albedo4 *= texel;

    float3 albedo =
        albedo4.rgb;

    float metallic =
        saturate(
            MaterialParams.x);

    float rough =
        clamp(
            MaterialParams.y,
            0.035,
            0.98);

    float isFloor =
        MaterialParams.w;

    float ndl =
        saturate(
            dot(
                n,
                l));

    float ndv =
        saturate(
            dot(
                n,
                v));

    float ndh =
        saturate(
            dot(
                n,
                h));

    float attenuation =
        1.0 /
        (
            1.0 +
            lightDistance *
            lightDistance *
            0.035
        );

    float specPower =
        lerp(
            220.0,
            12.0,
            rough);

    float spec =
        pow(
            ndh,
            specPower);

    float3 f0 =
        lerp(
            float3(
                0.04,
                0.04,
                0.04),
            albedo,
            metallic);

    float fresnel =
        pow(
            1.0 -
            ndv,
            5.0);

    float3 F =
        f0 +
        (
            1.0 -
            f0
        ) *
        fresnel;

    float3 diffuse =
        albedo *
        (
            1.0 -
            metallic
        ) *
        ndl;

    float3 direct =
        (
            diffuse *
            0.82 +
            F *
            spec *
            (
                1.1 +
                (
                    1.0 -
                    rough
                ) *
                2.2
            )
        ) *
        attenuation *
        float3(
            1.00,
            0.98,
            0.96) *
        (LightMode.w > 0.5 ? 4.4 : 4.0);

    float3 r =
        reflect(
            -v,
            n);

    float3 env =
        EnvironmentColor(
            r);

    float reflectionStrength =
        lerp(
            0.05,
            0.72,
            metallic) *
        (
            1.0 -
            rough *
            0.66
        );

    float3 color =
        albedo *
        (LightMode.w > 0.5 ? 0.075 : 0.090) +
        direct +
        env *
        reflectionStrength +
        Emissive.rgb *
        3.0;

    // Cool fill light.
    float3 fillDir =
        normalize(
            float3(
                -0.62,
                0.44,
                0.68));

    float fill =
        saturate(
            dot(
                n,
                fillDir));

    color +=
        albedo *
        fill *
        float3(
            0.18,
            0.23,
            0.31) *
        (LightMode.w > 0.5 ? 0.42 : 0.34);

    if (isFloor > 0.5)
    {
        float gridX =
            smoothstep(
                0.47,
                0.50,
                abs(
                    frac(
                        input.WorldPos.x *
                        0.5) -
                    0.5));

        float gridZ =
            smoothstep(
                0.47,
                0.50,
                abs(
                    frac(
                        input.WorldPos.z *
                        0.5) -
                    0.5));

        float grid =
            max(
                gridX,
                gridZ);

        color +=
            grid *
            0.06;

        // Soft contact shadow under rotating car.
        float2 q =
            input.WorldPos.xz;

        float ca =
            cos(
                CameraTime.w *
                0.32);

        float sa =
            sin(
                CameraTime.w *
                0.32);

        float2 qr =
            float2(
                q.x * ca +
                q.y * sa,
               -q.x * sa +
                q.y * ca);

        float bodyShadow =
            exp(
                -(
                    qr.x * qr.x /
                    5.0 +
                    qr.y * qr.y /
                    1.45
                ) *
                2.0);

        color *=
            1.0 -
            bodyShadow *
            0.48;
    }
    else
    {
        color =
            ExtraPixelWork(
                color,
                n,
                v,
                input.WorldPos,
                rough,
                LightMode.w);
    }

    // Vehicle V4 tone mapping:
    // compress bright photogrammetry highlights more strongly so the silver
    // body keeps surface detail instead of drifting toward flat white.
    color =
        color /
        (
            color +
            1.28
        );

    // Very subtle cool bias, strongest in brighter neutral areas.
    float highlight =
        saturate(
            max(
                color.r,
                max(
                    color.g,
                    color.b)) *
            1.35);

    color *=
        lerp(
            float3(
                1.0,
                1.0,
                1.0),
            float3(
                0.915,
                0.980,
                1.060),
            highlight *
            0.34);

    color =
        saturate(
            (color - 0.012) *
            1.025);

    // Standard: a small contrast lift. Extreme gets a touch more,
    // without changing the existing base palette.
    color =
        saturate(
            (color - 0.5) *
            (LightMode.w > 0.5 ? 1.055 : 1.035) +
            0.5);

    color =
        pow(
            saturate(color),
            1.0 /
            2.2);

    return
        float4(
            color,
            albedo4.a);
}
";

    /// <summary>
    /// Stores the device, context, size and mode, then builds every GPU resource immediately, so
    /// file, format or shader errors surface as exceptions from the constructor.
    /// </summary>
    public GpuBenchmarkEnvironmentV2(
        ID3D11Device device,
        ID3D11DeviceContext context,
        int width,
        int height,
        bool extreme)
    {
        this.device = device;
        this.context = context;
        this.width = width;
        this.height = height;
        this.extreme = extreme;

        CreateResources();
    }

    // ===================== LOADING =====================

    private void CreateResources()
    {
        // Assets are resolved relative to the application base directory, not the working
        // directory.
        var assetDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Assets",
            "Benchmark",
            "Vehicle");

        var path = Path.Combine(assetDir, "car_hdtex.bin");

        // The mesh is required; texture files are optional and are checked separately in LoadMesh.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Scene 5 vehicle mesh not found. Copy Assets/Benchmark/Vehicle from the package.",
                path);
        }

        var meshFile = new FileInfo(path);

        LoadMesh(path, assetDir);

        // The vertex stage transforms positions by WorldViewProjection and positions and normals
        // by World. The pixel stage shades with a distance-attenuated point light, a Blinn-style
        // highlight with Fresnel, a procedural environment sampled along the reflection vector and
        // a cool fill light, then tone maps with color / (color + 1.28) and applies gamma 1/2.2.
        // For example, a channel value of 1.28 becomes 0.5 before the contrast and gamma steps.
        // Output alpha is the material alpha, multiplied by the texture alpha when a texture is
        // bound.
        var vsBytes =
            Compiler.Compile(
                ShaderSource,
                "VSMain",
                null,
                "vs_5_0");

        var psBytes =
            Compiler.Compile(
                ShaderSource,
                "PSMain",
                null,
                "ps_5_0");

        vertexShader =
            device.CreateVertexShader(
                vsBytes.Span,
                null);

        // Created against the vertex shader bytecode, so the semantic names and offsets here must
        // match VSMain's POSITION, NORMAL and TEXCOORD0 parameters and the MeshVertex layout.
        inputLayout =
            device.CreateInputLayout(
                new InputElementDescription[]
                {
                    new("POSITION", 0, DxgiFormat.R32G32B32_Float, 0, 0),
                    new("NORMAL", 0, DxgiFormat.R32G32B32_Float, 12, 0),
                    new("TEXCOORD", 0, DxgiFormat.R32G32_Float, 24, 0)
                },
                vsBytes.Span);

        pixelShader =
            device.CreatePixelShader(
                psBytes.Span,
                null);

        // Default usage with no CPU access, so its contents are replaced through UpdateSubresource
        // in DrawMaterialSubset rather than by mapping.
        constantBuffer =
            device.CreateBuffer(
                new BufferDescription
                {
                    ByteWidth =
                        (uint)Marshal.SizeOf<DrawConstants>(),

                    Usage =
                        ResourceUsage.Default,

                    BindFlags =
                        BindFlags.ConstantBuffer,

                    CPUAccessFlags =
                        CpuAccessFlags.None
                });

        // Culling is off, so both faces of every triangle are drawn regardless of the mesh's
        // winding order.
        rasterizerState =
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
                        true,

                    AntialiasedLineEnable =
                        false
                });

        // Used for the opaque and extra passes; it writes colour without blending.
        opaqueBlendState =
            device.CreateBlendState(
                BlendDescription.Opaque);

        var transparentBlendDescription =
            default(BlendDescription);

        // Standard source-over blending for colour. Alpha accumulates as source alpha plus
        // destination alpha times (1 - source alpha).
        transparentBlendDescription.RenderTarget[0] =
            new RenderTargetBlendDescription
            {
                BlendEnable =
                    true,

                SourceBlend =
                    D3DBlend.SourceAlpha,

                DestinationBlend =
                    D3DBlend.InverseSourceAlpha,

                BlendOperation =
                    D3DBlendOp.Add,

                SourceBlendAlpha =
                    D3DBlend.One,

                DestinationBlendAlpha =
                    D3DBlend.InverseSourceAlpha,

                BlendOperationAlpha =
                    D3DBlendOp.Add,

                RenderTargetWriteMask =
                    ColorWriteEnable.All
            };

        transparentBlendState =
            device.CreateBlendState(
                transparentBlendDescription);

        // Used for the first opaque pass. LessEqual lets later redraws of the same geometry pass
        // against the depth values written here.
        depthWriteState =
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

        // Depth is tested but not written. This is used for the blended pass and the extra opaque
        // passes, so those draws add shading work without changing the depth buffer.
        depthReadState =
            device.CreateDepthStencilState(
                new DepthStencilDescription
                {
                    DepthEnable =
                        true,

                    DepthWriteMask =
                        DepthWriteMask.Zero,

                    DepthFunc =
                        ComparisonFunction.LessEqual,

                    StencilEnable =
                        false
                });

        // Starts from the point/clamp preset, then switches to linear filtering and wrap
        // addressing, so UVs outside 0..1 tile instead of clamping.
        var samplerDescription =
            SamplerDescription.PointClamp;

        samplerDescription.Filter =
            D3DFilter.MinMagMipLinear;

        samplerDescription.AddressU =
            D3DTextureAddressMode.Wrap;

        samplerDescription.AddressV =
            D3DTextureAddressMode.Wrap;

        samplerDescription.AddressW =
            D3DTextureAddressMode.Wrap;

        samplerState =
            device.CreateSamplerState(
                samplerDescription);
    }

    /// <summary>
    /// Reads the mesh file strictly in order: a 4-character tag, a version, five Int32 counts, the
    /// vertices (8 floats each), UInt32 indices, subsets (12 bytes each), materials (9 floats and 3
    /// Int32 each), then length-prefixed UTF-8 texture names. A truncated file makes BinaryReader
    /// throw EndOfStreamException. GPU buffers are created only after everything has been read.
    /// </summary>
    private void LoadMesh(
        string path,
        string assetDir)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);

        // ReadChars decodes with the reader's default UTF-8 encoding; for the ASCII tag this
        // consumes exactly 4 bytes.
        var magic =
            new string(
                reader.ReadChars(4));

        if (magic != "HDVX")
            throw new InvalidDataException("Invalid HDTeX vehicle mesh.");

        var version =
            reader.ReadUInt32();

        if (version != 1)
            throw new InvalidDataException("Unsupported HDTeX vehicle mesh version.");

        // These counts size the arrays and loops below. A negative vertex or index count makes the
        // array allocation throw, while a negative subset, material or texture count simply skips
        // its loop.
        var vertexCount =
            reader.ReadInt32();

        var indexCount =
            reader.ReadInt32();

        var subsetCount =
            reader.ReadInt32();

        var materialCount =
            reader.ReadInt32();

        var textureCount =
            reader.ReadInt32();

        // Elements are filled in place through the array index because MeshVertex is a struct.
        var loadedVertices =
            new MeshVertex[vertexCount];

        for (int i = 0; i < vertexCount; i++)
        {
            loadedVertices[i].Position =
                new Vector3(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());

            loadedVertices[i].Normal =
                new Vector3(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());

            loadedVertices[i].UV =
                new Vector2(
                    reader.ReadSingle(),
                    reader.ReadSingle());
        }

        // UVs are used as stored; only their range and validity are measured.
        Vector2 diagnosticUvMin =
            new Vector2(float.MaxValue, float.MaxValue);

        Vector2 diagnosticUvMax =
            new Vector2(float.MinValue, float.MinValue);

        long diagnosticUvOutliers = 0;
        long diagnosticNonfiniteUvs = 0;

        // This pass only measures UVs: its counters and min/max are not applied to the data.
        for (int i = 0; i < vertexCount; i++)
        {
            Vector2 uv = loadedVertices[i].UV;

            // NaN or infinite UVs are counted and left out of the min/max so they cannot poison
            // the range.
            if (!float.IsFinite(uv.X) ||
                !float.IsFinite(uv.Y))
            {
                diagnosticNonfiniteUvs++;
                continue;
            }

            diagnosticUvMin =
                Vector2.Min(
                    diagnosticUvMin,
                    uv);

            diagnosticUvMax =
                Vector2.Max(
                    diagnosticUvMax,
                    uv);

            // Counts UVs outside 0..1; the wrap sampler tiles these rather than rejecting them.
            if (uv.X < 0.0f ||
                uv.X > 1.0f ||
                uv.Y < 0.0f ||
                uv.Y > 1.0f)
            {
                diagnosticUvOutliers++;
            }
        }

        // Every vertex takes part in the bounds; no vertex is filtered out here.
        int validBoundsCount =
            vertexCount;

        diagnosticBoundsMin =
            new Vector3(
                float.MaxValue,
                float.MaxValue,
                float.MaxValue);

        diagnosticBoundsMax =
            new Vector3(
                float.MinValue,
                float.MinValue,
                float.MinValue);

        for (int i = 0; i < validBoundsCount; i++)
        {
            diagnosticBoundsMin =
                Vector3.Min(
                    diagnosticBoundsMin,
                    loadedVertices[i].Position);

            diagnosticBoundsMax =
                Vector3.Max(
                    diagnosticBoundsMax,
                    loadedVertices[i].Position);
        }

        // With zero vertices, the bounds keep their MaxValue/MinValue sentinels and the fit matrix
        // stays at identity.
        if (validBoundsCount > 0)
        {
            diagnosticBoundsSize =
                diagnosticBoundsMax - diagnosticBoundsMin;

            diagnosticBoundsCenter =
                (diagnosticBoundsMin + diagnosticBoundsMax) * 0.5f;

            float maxBoundsAxis =
                MathF.Max(
                    MathF.Abs(diagnosticBoundsSize.X),
                    MathF.Max(
                        MathF.Abs(diagnosticBoundsSize.Y),
                        MathF.Abs(diagnosticBoundsSize.Z)));

            // Provisional scale from the unconverted bounds; it is replaced below by the scale
            // computed from the Y-up bounds.
            diagnosticAutoScale =
                maxBoundsAxis > 0.000001f
                    ? 6.0f / maxBoundsAxis
                    : 1.0f;

            var diagnosticPivot =
                new Vector3(
                    diagnosticBoundsCenter.X,
                    diagnosticBoundsMin.Y,
                    diagnosticBoundsCenter.Z);

            // The vehicle geometry is Z-up; this render path is Y-up.
            // Bounds are collected after the axis conversion.
            var axisConvert =
                Matrix4x4.CreateRotationX(-MathF.PI * 0.5f);

            // The bounds are recomputed in converted space so that the pivot and scale below
            // describe the model as it will actually stand.
            Vector3 diagnosticModelBoundsMin =
                new Vector3(
                    float.MaxValue,
                    float.MaxValue,
                    float.MaxValue);

            Vector3 diagnosticModelBoundsMax =
                new Vector3(
                    float.MinValue,
                    float.MinValue,
                    float.MinValue);

            for (int i = 0; i < validBoundsCount; i++)
            {
                Vector3 modelPosition =
                    Vector3.Transform(
                        loadedVertices[i].Position,
                        axisConvert);

                diagnosticModelBoundsMin =
                    Vector3.Min(
                        diagnosticModelBoundsMin,
                        modelPosition);

                diagnosticModelBoundsMax =
                    Vector3.Max(
                        diagnosticModelBoundsMax,
                        modelPosition);
            }

            var diagnosticModelBoundsSize =
                diagnosticModelBoundsMax -
                diagnosticModelBoundsMin;

            var diagnosticModelBoundsCenter =
                (diagnosticModelBoundsMin +
                 diagnosticModelBoundsMax) *
                0.5f;

            float modelMaxAxis =
                MathF.Max(
                    MathF.Abs(diagnosticModelBoundsSize.X),
                    MathF.Max(
                        MathF.Abs(diagnosticModelBoundsSize.Y),
                        MathF.Abs(diagnosticModelBoundsSize.Z)));

            // Example: if the converted bounds are 4.5 by 1.4 by 2.0, the longest axis is 4.5 and
            // the scale is 9 / 4.5 = 2. The 0.000001 guard keeps a flat or single-point mesh at
            // scale 1 instead of dividing by zero.
            diagnosticAutoScale =
                modelMaxAxis > 0.000001f
                    ? 9.0f / modelMaxAxis
                    : 1.0f;

            // The pivot is the centre in X and Z but the lowest Y, so after translation the
            // model's base sits on y = 0 and it rotates about its own vertical centre line.
            var diagnosticModelPivot =
                new Vector3(
                    diagnosticModelBoundsCenter.X,
                    diagnosticModelBoundsMin.Y,
                    diagnosticModelBoundsCenter.Z);

            // From here on, the diagnostic bounds fields hold the Y-up values, not the raw file
            // values.
            diagnosticBoundsMin = diagnosticModelBoundsMin;
            diagnosticBoundsMax = diagnosticModelBoundsMax;
            diagnosticBoundsSize = diagnosticModelBoundsSize;
            diagnosticBoundsCenter = diagnosticModelBoundsCenter;

            // System.Numerics uses row vectors, so the product applies left to right: axis
            // conversion, then translation by the pivot measured in converted space, then scaling.
            // Reordering these would move the pivot into the wrong space or scale the offset.
            diagnosticVehicleFit =
                axisConvert *
                Matrix4x4.CreateTranslation(-diagnosticModelPivot) *
                Matrix4x4.CreateScale(diagnosticAutoScale);
        }

        // Indices are read as 32-bit values, matching the R32_UInt format bound in Render.
        var loadedIndices =
            new uint[indexCount];

        for (int i = 0; i < indexCount; i++)
        {
            loadedIndices[i] =
                reader.ReadUInt32();
        }

        // Subset ranges are not checked against indexCount here; Render checks only for a zero
        // count and the material index.
        for (int i = 0; i < subsetCount; i++)
        {
            var subset =
                new Subset
                {
                    StartIndex =
                        reader.ReadUInt32(),

                    IndexCount =
                        reader.ReadUInt32(),

                    MaterialIndex =
                        reader.ReadInt32()
                };

            subsets.Add(subset);
        }

        // Every field is read even though two are overwritten just below, because skipping a read
        // would shift the rest of the stream.
        for (int i = 0; i < materialCount; i++)
        {
            var material =
                new MaterialData();

            material.BaseColor =
                new Vector4(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());

            material.Metallic =
                reader.ReadSingle();

            material.Roughness =
                reader.ReadSingle();

            material.Emissive =
                new Vector3(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());

            material.AlphaMode =
                reader.ReadInt32();

            material.BaseTexture =
                reader.ReadInt32();

            material.NormalTexture =
                reader.ReadInt32();

            // Every material is rendered opaque and without emission.
            material.AlphaMode = 0;
            material.Emissive = Vector3.Zero;

            materials.Add(material);
        }

        // Each name is an Int32 byte length followed by that many UTF-8 bytes.
        var textureNames =
            new string[textureCount];

        for (int i = 0; i < textureCount; i++)
        {
            var nameLength =
                reader.ReadInt32();

            var nameBytes =
                reader.ReadBytes(nameLength);

            textureNames[i] =
                Encoding.UTF8.GetString(nameBytes);
        }

        var diagnosticExpectedStride =
            Marshal.SizeOf<MeshVertex>();

        // Immutable buffers take their contents at creation and cannot be changed afterwards.
        vertexBuffer =
            device.CreateBuffer(
                loadedVertices,
                BindFlags.VertexBuffer,
                ResourceUsage.Immutable);

        indexBuffer =
            device.CreateBuffer(
                loadedIndices,
                BindFlags.IndexBuffer,
                ResourceUsage.Immutable);

        // Path.Combine returns the name unchanged when it is already an absolute path. A missing
        // file adds null rather than nothing, which keeps the list index equal to the name index.
        for (int i = 0; i < textureNames.Length; i++)
        {
            var texturePath =
                Path.Combine(
                    assetDir,
                    textureNames[i]);

            textures.Add(
                File.Exists(texturePath)
                    ? LoadTextureFromFile(texturePath)
                    : null);
        }

        floorMaterialIndex = -1;
    }

    /// <summary>
    /// Decodes an image file through WPF imaging into 32-bit BGRA pixels and uploads them as a
    /// single-mip immutable texture, returning a shader resource view that the caller owns.
    /// </summary>
    private ID3D11ShaderResourceView LoadTextureFromFile(string path)
    {
        var bitmap = new BmpBitmapImage();
        bitmap.BeginInit();

        // OnLoad decodes the whole image during EndInit, so the file is not held open afterwards.
        bitmap.CacheOption =
            BitmapCacheOption.OnLoad;

        bitmap.UriSource =
            new Uri(
                path,
                UriKind.Absolute);

        bitmap.EndInit();
        // Freezing makes the bitmap read-only, so FormatConvertedBitmap can read it without change
        // tracking.
        bitmap.Freeze();

        // Converting to Bgra32 makes the byte order match DXGI B8G8R8A8_UNorm, whatever the source
        // format was.
        var converted =
            new FormatConvertedBitmap(
                bitmap,
                PixelFormats.Bgra32,
                null,
                0);

        int width =
            converted.PixelWidth;

        int height =
            converted.PixelHeight;

        // Four bytes per pixel with no row padding; for example, a 2048-pixel-wide image has rows
        // of 8192 bytes.
        int stride =
            width * 4;

        var pixels =
            new byte[height * stride];

        converted.CopyPixels(
            pixels,
            stride,
            0);

        // MipLevels is 1, so the linear-mip filter has only one level to sample and minified
        // textures are filtered from full resolution.
        var desc =
            new Texture2DDescription
            {
                Width =
                    (uint)width,

                Height =
                    (uint)height,

                MipLevels = 1,
                ArraySize = 1,

                Format =
                    DxgiFormat.B8G8R8A8_UNorm,

                SampleDescription =
                    new SampleDescription(1, 0),

                Usage =
                    ResourceUsage.Immutable,

                BindFlags =
                    BindFlags.ShaderResource,

                CPUAccessFlags =
                    CpuAccessFlags.None,

                MiscFlags =
                    ResourceOptionFlags.None
            };

        // Pinning keeps the managed array at a fixed address while Direct3D copies from the
        // pointer given to SubresourceData.
        var pin =
            GCHandle.Alloc(
                pixels,
                GCHandleType.Pinned);

        try
        {
            var data =
                new SubresourceData(
                    pin.AddrOfPinnedObject(),
                    (uint)stride,
                    (uint)(stride * height));

            // Only the local Texture2D reference is released here; the returned view keeps the
            // texture alive.
            using var texture =
                device.CreateTexture2D(
                    desc,
                    data);

            return
                device.CreateShaderResourceView(
                    texture);
        }
        finally
        {
            // The pin is freed on both success and failure, because the texture already holds its
            // own copy of the pixels.
            pin.Free();

            GC.KeepAlive(
                pixels);
        }
    }

    // ===================== RENDER =====================

    public void Render(float localTime)
    {
        // Rendering after Dispose would use released COM objects, so it returns without drawing.
        if (disposed)
            return;

        // Guards against a zero height; 1920 by 1080 gives an aspect of about 1.78.
        float aspect =
            width /
            (float)Math.Max(height, 1);

        // The camera is fixed; the motion comes from rotating the model in the world matrix.
        var eye =
            new Vector3(
                -6.15f,
                2.15f,
                -5.25f);

        var target =
            new Vector3(
                0.0f,
                0.72f,
                0.0f);

        var view =
            Matrix4x4.CreateLookAt(
                eye,
                target,
                Vector3.UnitY);

        // The near and far planes at 0.1 and 60 enclose the fitted model, which is about 9 units
        // long, as seen from an eye roughly 8.4 units from the target.
        var projection =
            Matrix4x4.CreatePerspectiveFieldOfView(
                0.997331f,
                aspect,
                0.1f,
                60.0f);

        // Fits the mesh first, then spins it about the vertical axis at 0.32 radians per time
        // unit. The shader rotates its floor contact shadow with the same 0.32 factor applied to
        // CameraTime.w.
        var world =
            diagnosticVehicleFit * Matrix4x4.CreateRotationY(localTime * 0.32f);

        // Row-vector order (world, then view, then projection) matches the row_major matrices and
        // mul(vector, matrix) used in the shader.
        var wvp =
            world
            * view
            * projection;

        // Render binds no render target or viewport and clears nothing, so it draws into whatever
        // the context currently has bound.
        context.RSSetState(
            rasterizerState);

        context.IASetInputLayout(
            inputLayout);

        context.IASetPrimitiveTopology(
            PrimitiveTopology.TriangleList);

        // The stride comes from the managed struct size, 32 bytes, so it tracks the MeshVertex
        // layout.
        context.IASetVertexBuffer(
            0,
            vertexBuffer,
            (uint)Marshal.SizeOf<MeshVertex>(),
            0);

        context.IASetIndexBuffer(
            indexBuffer,
            DxgiFormat.R32_UInt,
            0);

        context.VSSetShader(
            vertexShader);

        context.PSSetShader(
            pixelShader);

        context.VSSetConstantBuffer(
            0,
            constantBuffer);

        context.PSSetConstantBuffer(
            0,
            constantBuffer);

        context.PSSetSampler(
            0,
            samplerState);

        // First pass: opaque subsets with depth writes, so later passes have depth to test
        // against.
        context.OMSetBlendState(
            opaqueBlendState);

        context.OMSetDepthStencilState(
            depthWriteState);

        // Opaque first, transparent later.
        for (int s = 0; s < subsets.Count; s++)
        {
            var subset =
                subsets[s];

            if (subset.IndexCount == 0)
                continue;

            if (subset.MaterialIndex < 0 ||
                subset.MaterialIndex >= materials.Count)
            {
                continue;
            }

            var material =
                materials[subset.MaterialIndex];

            // AlphaMode 2 marks a blended subset; those are left for the second loop.
            if (material.AlphaMode == 2)
                continue;

            DrawMaterialSubset(
                subset,
                material,
                world,
                wvp,
                eye,
                localTime);
        }

        // Second pass: subsets with AlphaMode 2 are blended over the opaque result without writing
        // depth.
        context.OMSetBlendState(
            transparentBlendState);

        context.OMSetDepthStencilState(
            depthReadState);

        for (int s = 0; s < subsets.Count; s++)
        {
            var subset =
                subsets[s];

            if (subset.IndexCount == 0)
                continue;

            if (subset.MaterialIndex < 0 ||
                subset.MaterialIndex >= materials.Count)
            {
                continue;
            }

            var material =
                materials[subset.MaterialIndex];

            if (material.AlphaMode != 2)
                continue;

            DrawMaterialSubset(
                subset,
                material,
                world,
                wvp,
                eye,
                localTime);
        }

        // Additional opaque passes against the existing depth buffer add GPU load;
        // extreme mode runs many more of them.
        int passCount =
            extreme ? 64 : 8;

        // Starting at 1 counts the first opaque pass, so the standard mode draws the opaque
        // subsets 8 times in total and the extreme mode 64 times. With LessEqual and no depth
        // writes, each redraw passes wherever it matches the depth laid down by the first pass.
        for (int pass = 1; pass < passCount; pass++)
        {
            context.OMSetBlendState(
                opaqueBlendState);

            context.OMSetDepthStencilState(
                depthReadState);

            for (int s = 0; s < subsets.Count; s++)
            {
                var subset =
                    subsets[s];

                if (subset.IndexCount == 0)
                    continue;

                if (subset.MaterialIndex < 0 ||
                    subset.MaterialIndex >= materials.Count)
                {
                    continue;
                }

                var material =
                    materials[subset.MaterialIndex];

                if (material.AlphaMode == 2)
                    continue;

                DrawMaterialSubset(
                    subset,
                    material,
                    world,
                    wvp,
                    eye,
                    localTime);
            }
        }

        // Unbinds both texture slots so no view from the last draw stays attached to the pixel
        // shader after Render.
        context.PSSetShaderResource(
            0,
            null);

        context.PSSetShaderResource(
            1,
            null);

        // Leaves opaque blending and depth writes bound, the same state the first pass starts
        // with.
        context.OMSetBlendState(
            opaqueBlendState);

        context.OMSetDepthStencilState(
            depthWriteState);
    }

    /// <summary>
    /// Issues one indexed draw: binds the material's textures, or null for an invalid index or a
    /// missing file, fills the shared constant buffer, then draws the subset's index range.
    /// </summary>
    private void DrawMaterialSubset(
        Subset subset,
        MaterialData material,
        Matrix4x4 world,
        Matrix4x4 worldViewProjection,
        Vector3 camera,
        float localTime)
    {
        ID3D11ShaderResourceView? base0 =
            null;

        ID3D11ShaderResourceView? normal0 =
            null;

        // Indices outside the list, including negative values from the file, leave the slot null;
        // the shader then sees a zero texel and uses the base colour alone.
        if (material.BaseTexture >= 0 &&
            material.BaseTexture < textures.Count)
        {
            base0 =
                textures[material.BaseTexture];
        }

        if (material.NormalTexture >= 0 &&
            material.NormalTexture < textures.Count)
        {
            normal0 =
                textures[material.NormalTexture];
        }

        context.PSSetShaderResource(
            0,
            base0);

        context.PSSetShaderResource(
            1,
            normal0);

        // The point light sits at (-3.4, 6.8, -4.2). Its distance to the origin is about 8.69, so
        // the shader's attenuation there is 1 / (1 + 75.44 * 0.035), about 0.27. MaterialParams.w
        // is the floor flag the shader tests with > 0.5.
        var constants =
            new DrawConstants
            {
                World =
                    world,

                WorldViewProjection =
                    worldViewProjection,

                CameraTime =
                    new Vector4(
                        camera,
                        localTime),

                LightMode =
                    new Vector4(
                        -3.4f,
                        6.8f,
                        -4.2f,
                        extreme ? 1.0f : 0.0f),

                BaseColor =
                    material.BaseColor,

                MaterialParams =
                    new Vector4(

                        material.Metallic,

                        material.Roughness,

                        material.AlphaMode,

                        0.0f),

                Emissive =
                    new Vector4(
                        material.Emissive,
                        0.0f)
            };

        // The buffer is overwritten before each draw, so every subset draws with its own material
        // values.
        context.UpdateSubresource(
            ref constants,
            constantBuffer);

        // The base vertex is 0, so the indices address the one shared vertex buffer directly.
        context.DrawIndexed(
            subset.IndexCount,
            subset.StartIndex,
            0);
    }

    // ===================== DISPOSE =====================

    public void Dispose()
    {
        // The flag is set before anything is released, which makes repeated Dispose calls do
        // nothing.
        if (disposed)
            return;

        disposed = true;

        // Null entries for texture files that were missing are skipped by the null-conditional
        // call.
        foreach (var srv in textures)
        {
            srv?.Dispose();
        }

        // Releases the twelve pipeline objects this class created; the device and context passed
        // to the constructor are not released here.
        samplerState?.Dispose();
        depthReadState?.Dispose();
        depthWriteState?.Dispose();
        transparentBlendState?.Dispose();
        opaqueBlendState?.Dispose();
        rasterizerState?.Dispose();
        constantBuffer?.Dispose();
        inputLayout?.Dispose();
        indexBuffer?.Dispose();
        vertexBuffer?.Dispose();
        pixelShader?.Dispose();
        vertexShader?.Dispose();
    }
}
