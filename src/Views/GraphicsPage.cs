/*
 * Builds the Graphics settings page as a long column of rows that read and write bbport.ini
 * through Ini, with the frame rate mode kept in S instead. The constructor adds each row in
 * display order and keeps references to the rows whose enabled state, visibility or hint text
 * depends on other settings. UpdateUpscaler, UpdateGlowSize and UpdateCoopOff recompute those
 * dependent rows. They run from the relevant rows' change callbacks, from OnShown, and for
 * UpdateUpscaler on each PortChanged event from Ws. Availability checks look for DLLs under the
 * engine and binaries folders and at the detected GPU.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using static BloodborneLauncher.Core.Localization;
using static BloodborneLauncher.Views.LauncherPage;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>The upscaler, render scale, sharpening and frame generation, as in-game.</summary>
public sealed class GraphicsPage : LauncherPage
{
    /// <summary>
    /// Hint text blocks rewritten by UpdateUpscaler; the constructor does not call it, so they stay
    /// empty until OnShown or a change callback runs.
    /// </summary>
    private readonly TextBlock _upscalerHint, _dlssHint, _frameGenHint;
    /// <summary>
    /// Nullable because it is only set if the patch group of Choices.Effects holds the
    /// effect_motion_blur key; UpdateUpscaler skips it when null.
    /// </summary>
    private TextBlock? _motionBlurHint;
    private readonly SettingRow _glowSizeCard;
    /// <summary>
    /// Rows whose IsEnabled or Visibility UpdateUpscaler switches from the upscaler, preset and
    /// frame_gen values.
    /// </summary>
    private readonly SettingRow _presetCard, _renderScaleCard, _sharpenCard, _sharpnessCard, _mipBiasCard, _frameGenFramesCard,
        _frameGenDynamicCard, _reflexCard, _frameGenCapCard;
    /// <summary>
    /// Each co-op sensitive toggle with its hint block and its own hint text, so UpdateCoopOff can
    /// swap in the co-op warning and later put the original text back.
    /// </summary>
    private readonly List<(ToggleSwitch toggle, TextBlock hint, string text)> _coopOff = new();

    /// <summary>
    /// The two strings become the page title and subtitle passed to the LauncherPage base.
    /// </summary>
    public GraphicsPage() : base(T("Graphics"), T("Stored in bbport.ini; the upscaler can also be changed in game (Insert or L3 + R3).")) {
        // Shows the detected hardware summary; the buttons open the recommendation offer through
        // MainWindow.Instance and the presets window.
        Add(Card(SymbolRegular.Gauge24, T("Best settings for this PC"), Hardware.Detect().Summary,
            Row(SmallButton(T("Recommend…"), SymbolRegular.WandSparkles24, (_, _) => MainWindow.Instance.OfferBestSettings(false), ControlAppearance.Secondary),
                SmallButton(T("Presets…"), SymbolRegular.AppFolder24, (_, _) => PresetsWindow.Open(), ControlAppearance.Secondary)),
            out _));

        Group(T("Upscaler"));
        // FSR 4.1.1 through fsr4vk is offered only when its DLL exists and the GPU vendor is not
        // AMD.
        var fsr411Ok = Fsr4VkFound() && !Amd();
        // Rewrites stored values the list cannot show before the combo reads them: "fsr3" and
        // "fsr4" always become "fsr", and "fsr411" becomes "fsr" when fsr411Ok is false, so the
        // selection always matches one of the offered choices.
        if ((Ini.Get("upscaler") is "fsr3" or "fsr4") || (!fsr411Ok && Ini.Get("upscaler") == "fsr411")) Ini.Set("upscaler", "fsr");
        IniCombo(SymbolRegular.WandSparkles24, T("Method"), null,
            fsr411Ok ? Choices.Upscalers : Choices.Upscalers.Where(c => c.Value != "fsr411").ToArray(), "upscaler",
            changed: UpdateUpscaler);
        // Relies on IniCombo having just appended its SettingRow as Body's last child, with the
        // row's Tag holding its hint TextBlock; the casts throw if either changes.
        _upscalerHint = (TextBlock)((SettingRow)Body.Children[^1]).Tag!;
        IniCombo(SymbolRegular.Channel24, T("Quality preset"), T("How far below the output resolution the game renders"), Choices.Presets,
            "preset", changed: UpdateUpscaler);
        _presetCard = (SettingRow)Body.Children[^1];
        // Range 1 to 3 in steps of 0.05; a missing key reads as "1.30" and unparseable text falls
        // back to 1.3. The "x0.00" format shows 1.3 as x1.30. UpdateUpscaler shows this row only
        // when preset is "5".
        SliderRow(SymbolRegular.SlideText24, T("Render scale (Custom preset)"),
            T("Output size divided by this is the render size: 1.00 renders at the output, 1.30 a little below, 3.00 like Ultra Performance. FSR 4 and DLSS use the nearest preset's model"),
            1, 3, 0.05, () => ParseDouble(Ini.Get("render_scale", "1.30"), 1.3), v => Ini.Set("render_scale", Fmt(v)), "x0.00", null, 56);
        _renderScaleCard = (SettingRow)Body.Children[^1];
        IniToggle(SymbolRegular.Wand24, T("Sharpening (RCAS)"),
            T("Works with every option above, TAA included: turn it up if the picture looks soft"), "sharpen");
        _sharpenCard = (SettingRow)Body.Children[^1];
        // Range 0 to 2, with 0.5 used when the key is missing or unparseable.
        SliderRow(SymbolRegular.SlideText24, T("Sharpening strength"),
            T("Up to 1: the upscaler's own sharpening. Above 1: an extra pass"), 0, 2, 0.05,
            () => ParseDouble(Ini.Get("sharpness"), 0.5), v => Ini.Set("sharpness", Fmt(v)), "0.00");
        _sharpnessCard = (SettingRow)Body.Children[^1];
        // The three-section format prints positives with a plus sign, negatives with a minus and
        // zero plainly: 0.5 shows as +0.50, -1 as -1.00, 0 as 0.00.
        SliderRow(SymbolRegular.Sparkle24, T("Texture mip bias"),
            T("Added to the texture detail the upscaler asks for: below 0 sharper textures (more shimmer), above 0 softer. 0 is the upscaler's own"), -2, 1, 0.05,
            () => ParseDouble(Ini.Get("mip_bias", "0"), 0), v => Ini.Set("mip_bias", Fmt(v)), "+0.00;-0.00;0.00", null, 56);
        _mipBiasCard = (SettingRow)Body.Children[^1];
        IniToggle(SymbolRegular.ArrowMove24, T("Object motion vectors"), T("Less ghosting on characters; costs about 10% FPS"), "object_motion");
        // The DLSS options, in an expander below the upscaler choice.
        var dlss = Advanced(T("DLSS options"));
        IniCombo(SymbolRegular.Eye24, T("DLSS model"),
            T("Which NVIDIA model DLSS runs. Also in game (Insert or L3 + R3), where it changes at once"),
            Choices.DlssModels, "dlss_preset", dlss);
        // Off unless the stored value is exactly "1"; a missing key reads as "0".
        ToggleRow(SymbolRegular.BrightnessHigh24, T("DLSS auto exposure"),
            T("DLSS works out each frame's exposure itself, for the game's finished frame too. Can calm ghosting in dark scenes"),
            () => Ini.Get("dlss_auto_exposure", "0") == "1", v => Ini.Set("dlss_auto_exposure", v ? "1" : "0"), dlss);
        // Inverted default: on unless the stored value is exactly "0", so a missing key counts as
        // on.
        ToggleRow(SymbolRegular.Sparkle24, T("DLSS sharper textures"),
            T("One more mip level of texture detail under DLSS, as NVIDIA's guide asks. Off: the render-to-output ratio only"),
            () => Ini.Get("dlss_mip_bias", "1") != "0", v => Ini.Set("dlss_mip_bias", v ? "1" : "0"), dlss);
        // The card's text block is captured for UpdateUpscaler, which fills it with the bundled
        // DLSS version or a missing-file message.
        Add(Card(SymbolRegular.BoardGames24, "DLSS", "", null, out _dlssHint), dlss);

        Group(T("Frame rate"));
        // Stored through SettingCombo rather than Ini; it triggers UpdateUpscaler because the
        // frame generation hint warns about the 90, 120 and 144 modes.
        SettingCombo(SymbolRegular.Gauge24, T("Frame rate"),
            T("Nightwatch Co-op runs the game at the rate you pick and keeps its timing right there, also when a scene runs slower. 30 FPS is the game's own"),
            Choices.FpsModes, "fps_mode", changed: UpdateUpscaler);
        IniToggle(SymbolRegular.Timer24, T("Live FPS clock"),
            T("The game steps by each frame's measured time (Halvard's clock, from Quennel's 0.7.8) instead of the fixed frame-rate code: cloth, animation and moving platforms follow real time. On by default; not used at 30 FPS. The target can be changed in game (Insert menu, Live FPS)"),
            "live_fps");

        Group(T("Frame generation"));
        IniCombo(SymbolRegular.FastForward24, T("Method"),
            T("Extra frames between the game's own: smoother motion, a little more input lag. Needs an upscaler. Off by default"),
            Choices.FrameGeneration, "frame_gen", changed: UpdateUpscaler);
        // Same last-child and Tag assumption as the upscaler hint above.
        _frameGenHint = (TextBlock)((SettingRow)Body.Children[^1]).Tag!;
        IniCombo(SymbolRegular.ArrowStepIn24, T("DLSS generated frames"),
            T("Frames shown per frame the game renders. More than 2x needs an RTX 50 GPU; the engine keeps to what the GPU allows"),
            Choices.FrameGenFrames, "frame_gen_frames");
        // This and the next two rows are visible only when frame_gen is "dlss".
        _frameGenFramesCard = (SettingRow)Body.Children[^1];
        IniToggle(SymbolRegular.Clock24, T("DLSS dynamic frame generation"),
            T("RTX 50: the driver picks 2x, 3x or 4x moment by moment to reach your refresh rate, up to the generated frames above. Fewer generated frames when the game is fast: less lag, fewer artifacts. Also in game, with a target FPS"),
            "frame_gen_dynamic");
        _frameGenDynamicCard = (SettingRow)Body.Children[^1];
        IniCombo(SymbolRegular.Flash24, T("NVIDIA Reflex"),
            T("Keeps the GPU's queue short for lower input lag. Always on while DLSS Frame Generation runs"), Choices.Reflex, "reflex");
        _reflexCard = (SettingRow)Body.Children[^1];
        IniToggle(SymbolRegular.GaugeRound24, T("Frame generation: even pacing (Uncapped)"),
            T("With the Uncapped frame rate: the game at the refresh rate divided by the frames shown per game frame, so every generated frame reaches the screen. The fixed rates (30 to 144) are left as they are"),
            "frame_gen_cap");
        _frameGenCapCard = (SettingRow)Body.Children[^1];

        Group(T("Picture"));
        // The vignette toggle goes into this panel, and the panel is appended after the Picture
        // tuning toggle so it appears beneath it.
        var picture = new StackPanel();
        IniToggle(SymbolRegular.Color24, T("Picture tuning"),
            T("Turns the settings below on, live. Also in the game's System menu (PC Graphics, PC Effects, PC Colour) and the Insert menu"), "graphics_controls");
        IniToggle(SymbolRegular.Sun24, T("Vignette"), null, "graphics_vignette", picture, on: true);
        Body.Children.Add(picture);
        var adjust = Advanced(T("Picture adjustments"));
        // These sliders take IniSlider's defaults of step 0.05 and fallback 1 unless given;
        // contrast steps by 0.01, and hue steps by 1 with fallback 0.
        IniSlider(SymbolRegular.DarkTheme24, T("Ambient occlusion strength"), 0, 3, "graphics_ao_strength", adjust);
        IniSlider(SymbolRegular.WeatherSunny24, T("Shadow distance"), 0.5, 4, "graphics_shadow_scale", adjust);
        IniSlider(SymbolRegular.Lightbulb24, T("Bloom"), 0, 3, "graphics_bloom", adjust);
        IniSlider(SymbolRegular.Color24, T("Saturation"), 0, 3, "graphics_saturation", adjust);
        IniSlider(SymbolRegular.BrightnessHigh24, T("Brightness"), 0, 3, "graphics_brightness", adjust);
        IniSlider(SymbolRegular.DarkTheme24, T("Contrast"), 0.8, 1.2, "graphics_contrast", adjust, 0.01);
        IniSlider(SymbolRegular.Color24, T("Hue"), -180, 180, "graphics_hue", adjust, 1, 0);
        IniSlider(SymbolRegular.WeatherFog24, T("Fog"), 0, 3, "graphics_fog", adjust);

        Group(T("Camera"));
        IniToggle(SymbolRegular.Camera24, T("Camera tuning"), T("Turns the three settings below on"), "camera_controls");
        IniSlider(SymbolRegular.CameraSettings24, T("Field of view"), 1, 1.5, "camera_fov_scale");
        IniSlider(SymbolRegular.PinMultiple24, T("Distance"), 0.5, 1.5, "camera_distance_scale");
        IniSlider(SymbolRegular.ArrowDown24, T("Height"), 0.5, 1.5, "camera_height_scale");

        Group(T("Patches"));
        Body.Children.Add(Text(T("Patches to the game, applied when it starts."), "Faint"));
        // The displayed choice comes from Choices.ModelLodShown applied to the stored value, while
        // a pick is stored as the choice's value unchanged.
        ComboRow(SymbolRegular.Cube24, T("Model detail"), null, Choices.ModelLod,
            () => Choices.ModelLodShown(Ini.Get("model_lod")),
            v => Ini.Set("model_lod", v), width: 280);
        IniCombo(SymbolRegular.WeatherSunny24, T("Sun shadow resolution"), T("Higher needs more video memory"), Choices.SunShadows, "graphics_shadow_resolution");
        IniCombo(SymbolRegular.Lightbulb24, T("Lamp shadow resolution"), T("Higher needs more video memory"), Choices.LampShadows, "graphics_local_shadow_resolution");
        IniCombo(SymbolRegular.Blur24, T("Motion blur quality"), T("Smoother motion blur; motion blur must be on"), Choices.MotionBlurQuality, "graphics_motion_blur_quality");
        IniCombo(SymbolRegular.Camera24, T("Follow camera"), T("Original keeps the game's camera distance, angle and follow speed at 60 FPS and above"), Choices.CameraTuning, "camera_tuning");
        // The first 10 entries of Choices.Effects are the patches, and the rest are lighting
        // passes (see the Skip below). Reordering Choices.Effects moves toggles between the two
        // groups.
        foreach (var e in Choices.Effects.Take(Choices.FirstLightingEffect))
        {
            // Only the motion blur toggle gets UpdateUpscaler as its change callback, since its
            // hint depends on the upscaler and the output size.
            var toggle = IniToggle(EffectIcon(e.Key), e.Title, e.Hint,
                e.Key, changed: e.Key == "effect_motion_blur" ? UpdateUpscaler : null, on: e.Default);
            if (e.Key == "effect_motion_blur") _motionBlurHint = ((SettingRow)Body.Children[^1]).Hint;
            // Keeps the debug camera and debug menu toggles with their hint blocks and original
            // hints for UpdateCoopOff.
            if (e.Key is "debug_camera" or "debug_menu") _coopOff.Add((toggle, ((SettingRow)Body.Children[^1]).Hint, e.Hint));
        }

        Group(T("Lighting"));
        Body.Children.Add(Text(T("Optional lighting passes; all off by default. They need an upscaler on"), "Faint"));
        // Takes exactly the entries the first loop skipped, so each effect appears once across the
        // two groups.
        foreach (var e in Choices.Effects.Skip(Choices.FirstLightingEffect))
        {
            IniToggle(SymbolRegular.Lightbulb24, e.Title, e.Hint, e.Key, on: e.Default);
            // Both GTAO extras are inserted right after the GTAO toggle, the quality combo first
            // and then the smooth normals toggle.
            if (e.Key == "effect_gtao")
                IniCombo(SymbolRegular.Lightbulb24, T("Ambient occlusion quality"),
                    Choices.Hint(T("High looks sharper and steadier but costs more GPU time"),
                        T("Needs Better ambient occlusion (GTAO) on"), T("Applies after a restart")),
                    Choices.AoQualities, "graphics_ao_quality");
            if (e.Key == "effect_gtao")
                IniToggle(SymbolRegular.Lightbulb24, T("Smooth normals for AO and indirect light"),
                    Choices.SmoothNormalsHint, "graphics_smooth_normals");
        }
        // Fallbacks differ per slider: 6 for indirect lighting, 1 for reflections, 0.2 for
        // volumetric sunlight and lamp fog.
        IniSlider(SymbolRegular.Lightbulb24, T("Indirect lighting strength"), 0, 12, "graphics_gi_strength", step: 0.05, fallback: 6);
        IniSlider(SymbolRegular.Lightbulb24, T("Reflection strength"), 0, 3, "graphics_ssr_intensity", step: 0.05);
        IniSlider(SymbolRegular.Lightbulb24, T("Volumetric sunlight strength"), 0, 3, "graphics_volumetric_intensity", step: 0.05, fallback: 0.2);
        IniSlider(SymbolRegular.Lightbulb24, T("Lamp fog strength"), 0, 3, "graphics_point_fog_intensity", step: 0.05, fallback: 0.2);
        // Picking a falloff runs UpdateGlowSize so the glow size row below is enabled or disabled
        // at once.
        ComboRow(SymbolRegular.Lightbulb24, T("Lamp fog falloff"),
            T("Classic is the original lamp fog. Inverse-square gives a bright, tight glow at each flame that falls off fast, and costs more GPU time than classic. Needs Fog around lamps."),
            Choices.PointFogFalloff, () => Ini.Get("graphics_point_fog_falloff", "0"), v => Ini.Set("graphics_point_fog_falloff", v),
            width: 280, changed: UpdateGlowSize);
        // Range 0.03 to 0.2 in steps of 0.01; a missing or unparseable value reads as 0.08.
        SliderRow(SymbolRegular.Lightbulb24, T("Lamp fog glow size"), T("Used by the inverse-square falloff"), 0.03, 0.2, 0.01,
            () => ParseDouble(Ini.Get("graphics_point_fog_glow_size", Fmt(0.08)), 0.08), v => Ini.Set("graphics_point_fog_glow_size", Fmt(v)), "0.00");
        _glowSizeCard = (SettingRow)Body.Children[^1];
        // Sets the glow row's enabled state once at construction; OnShown repeats it.
        UpdateGlowSize();
        // Runs UpdateUpscaler on each PortChanged event from Ws.
        Ws.PortChanged += UpdateUpscaler;
    }

    /// <summary>An effect's own icon in Graphics.</summary>
    private static SymbolRegular EffectIcon(string key) => key switch
    {
        "skip_intro" => SymbolRegular.FastForward24,
        "debug_camera" => SymbolRegular.Camera24,
        "debug_menu" => SymbolRegular.DeveloperTools24,
        _ => SymbolRegular.Color24,
    };

    /// <summary>
    /// Shared slider builder: no hint, two-decimal display, and the fallback written through Fmt so
    /// a missing key and an unparseable one both read as fallback.
    /// </summary>
    private void IniSlider(SymbolRegular icon, string title, double min, double max, string key, Panel? into = null, double step = 0.05, double fallback = 1)
        => SliderRow(icon, title, null, min, max, step,
            () => ParseDouble(Ini.Get(key, Fmt(fallback)), fallback), v => Ini.Set(key, Fmt(v)), "0.00", into);

    // The falloff is PointFogFalloff = 1; the glow size only means something then.
    private void UpdateGlowSize() => _glowSizeCard.IsEnabled = Ini.Get("graphics_point_fog_falloff", "0") == "1";

    /// <summary>
    /// Recomputes every dependent row each time the page appears, so they follow the settings as
    /// they stand then rather than only when a control on this page changes.
    /// </summary>
    public override void OnShown()
    {
        UpdateUpscaler();
        UpdateGlowSize();
        UpdateCoopOff();
    }

    private void UpdateCoopOff()
    {
        // With co-op on, each collected toggle shows the shared party warning; with it off, the
        // toggle's own hint returns.
        var coop = SeamlessSettings.Enabled(S);
        foreach (var (toggle, hint, text) in _coopOff) SetHint(hint, coop
            ? T("Co-op: every player in the party needs the same setting, else joins are refused") : text);
    }

    /// <summary>
    /// True only for an RTX-flagged GPU whose name matches the 40 or 50 series pattern.
    /// </summary>
    private static bool DlssFrameGenGpu()
    {
        var gpu = Hardware.Detect();
        // Case-insensitive; "GeForce RTX 4060 Laptop", "RTX 5090" and "RTX PRO 4000" match, while
        // "RTX 3080" fails because the four digits must start with 40 or 50.
        return gpu is { Rtx: true }
            && System.Text.RegularExpressions.Regex.IsMatch(gpu.Gpu, @"RTX\s*(PRO\s*)?[45]0\d\d",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Both Streamline DLLs must exist in the binaries folder; either one missing counts as not
    /// found.
    /// </summary>
    private static bool StreamlineFound() => File.Exists(Path.Combine(Paths.BinariesDir, "sl.interposer.dll"))
                                       && File.Exists(Path.Combine(Paths.BinariesDir, "sl.dlss_g.dll"));

    private static bool DlssFound() => Paths.DlssRuntime != null;

    /// <summary>
    /// Recomputes the upscaler hint, the enabled state of the preset and sharpening rows, the frame
    /// generation rows' visibility, the frame generation hint, the motion blur hint and the DLSS
    /// card text, all from current Ini and S values.
    /// </summary>
    private void UpdateUpscaler()
    {
        Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
        var up = Ini.Get("upscaler");
        // Arms are tried in order: for "fsr" a missing SDK wins over the AMD check. For "dlss" the
        // Native AA sentence is appended when preset is "0" or unset. Unlisted values such as
        // "off" clear the hint.
        string? upscalerHint = up switch
        {
            "fsr" when !FsrSdkFound() => T("fsr_sdk is missing from the engine folder: the game falls back to FSR 3.1"),
            "fsr" when Amd() => T("AMD FSR SDK 2.4: FSR 4.1.2 on Radeon RX 6000 and newer and on supported Ryzen APUs, FSR 3.1.6 on older Radeons. The SDK picks the model"),
            "fsr" => T("AMD FSR SDK 2.4: FSR 3.1.6 on this GPU (AMD's FSR 4 runs on Radeon only). FSR 4.1.1 (fsr4vk, experimental) is the other choice here"),
            "fsr411" => T("Through fsr4vk (included, experimental): FSR 4.1.1 on NVIDIA and Intel GPUs with the needed Vulkan features. Choose FSR if it looks wrong"),
            "dlss" => DlssFound() ? T("Needs an NVIDIA GeForce RTX GPU; others fall back to FSR 3.1") + (Ini.Get("preset", "0") == "0" ? T(". With Native AA this is DLAA: DLSS as anti-aliasing at full resolution") : "") : T("DLSS files are missing: the game falls back to FSR 3.1"),
            "taa" => T("Anti-aliasing at the output resolution, without an FSR model. Softer than DLAA or FSR Native AA: add sharpening below"),
            _ => null,
        };
        // TAA and off ignore the quality preset, so the preset row is disabled for them.
        SetHint(_upscalerHint, upscalerHint); _presetCard.IsEnabled = up is not "taa" and not "off";
        // Visibility follows the preset alone, while enabling follows the upscaler, so with TAA
        // and preset "5" the row shows but is disabled.
        _renderScaleCard.Visibility = Ini.Get("preset", "0") == "5" ? Visibility.Visible : Visibility.Collapsed;
        _renderScaleCard.IsEnabled = up is not "taa" and not "off";
        _sharpenCard.IsEnabled = up != "off";
        _sharpnessCard.IsEnabled = up != "off";
        _mipBiasCard.IsEnabled = up != "off";
        // A missing frame_gen key counts as "off", which hides all frame generation sub-rows.
        var gen = Ini.Get("frame_gen", "off");
        _frameGenFramesCard.Visibility = Shown(gen == "dlss");
        _frameGenDynamicCard.Visibility = Shown(gen == "dlss");
        _reflexCard.Visibility = Shown(gen == "dlss");
        // The pacing row is shown for any frame generation method, not only DLSS.
        _frameGenCapCard.Visibility = Shown(gen != "off");
        // The hint under the method repeats the current state, in full.
        SetHint(_frameGenHint, gen switch
        {
            "dlss" when !StreamlineFound() => T("NVIDIA Streamline (sl.interposer.dll, sl.dlss_g.dll) is missing from the engine folder: the game uses no frame generation"),
            "dlss" when !DlssFrameGenGpu() => T("Needs an NVIDIA RTX 40 or 50 GPU with Hardware-accelerated GPU scheduling on; other GPUs: choose FSR 3.1"),
            "dlss" => T("RTX 40: 2x; RTX 50: up to 6x. Loaded when the game starts; in game you can switch it off and on (Insert or L3 + R3)"),
            "fsr3" => T("Any GPU. Not in menus, movies or with HDR output"),
            _ => null,
        });
        // These checks run after the method hint and replace it; the missing upscaler warning
        // takes priority over the frame rate warning.
        if (gen != "off" && up == "off")
            SetHint(_frameGenHint, T("Frame generation needs an upscaler (or TAA): choose one above"));
        else if (gen != "off"
            && (S.Str("fps_mode") is "90" or "120" or "144"))
            SetHint(_frameGenHint, T("With frame generation the game itself runs at about half the frame rate shown, slower than the 90 to 144 FPS patches expect, and lifts can drop you. Choose 60 FPS (or Uncapped with even pacing) for frame generation"));
        // Motion blur can smear with an upscaler at outputs other than 1920x1080.
        var (w, h) = Choices.OutputSize(Ini.Get("output_res", "1920x1080"));
        // Warns only when all three hold: an upscaler is on, the output is not 1920x1080, and the
        // motion blur effect is enabled.
        if (_motionBlurHint is not null)
            SetHint(_motionBlurHint,
                up != "off" && (w != 1920 || h != 1080) && Ini.Flag("effect_motion_blur")
                    ? T("With an upscaler at an output other than 1920x1080 the blur can smear. More > Engine > No motion blur smear with upscalers leaves it out there")
                    : null);
        // The DLSS card names the bundled DLL and its version under "out", or reports
        // nvngx_dlss.dll missing when no runtime path is found.
        var dlssDll = Paths.DlssRuntime;
        SetHint(_dlssHint, dlssDll is not null
            ? F($"NVIDIA DLSS {Paths.DlssVersion(dlssDll)} is included ({Path.Combine("out", Path.GetFileName(dlssDll))}). Choose it as the upscaler above")
            : F($"{Path.Combine("out", "nvngx_dlss.dll")} is missing from the engine folder"));
    }

    /// <summary>
    /// Only the fsr4vk upscaler DLL is checked; its result gates the FSR 4.1.1 choice in the
    /// constructor.
    /// </summary>
    static bool Fsr4VkFound() => File.Exists(Path.Combine(Paths.EngineDir, "fsr4vk", "amd_fidelityfx_upscaler_vk.dll"));
    /// <summary>
    /// Both the loader and upscaler DLLs must exist in fsr_sdk, else the "fsr" hint reports the SDK
    /// missing.
    /// </summary>
    static bool FsrSdkFound() => File.Exists(Path.Combine(Paths.EngineDir, "fsr_sdk", "amd_fidelityfx_loader_vk.dll"))
        && File.Exists(Path.Combine(Paths.EngineDir, "fsr_sdk", "amd_fidelityfx_upscaler_vk.dll"));
    /// <summary>
    /// Compares the detected vendor string exactly with "AMD".
    /// </summary>
    static bool Amd() => Hardware.Detect().Vendor == "AMD";
}
