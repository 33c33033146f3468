using System.Collections.Generic;
using System.Windows.Media.Imaging;
using BelbeRex.Models;

namespace BelbeRex.Services.Ocr
{

    /// <summary>
    /// Routes one capture to the best available recognition engine and
    /// degrades when an engine is missing or fails.
    ///
    /// Engine routing:
    ///   auto  → Local first; Cloud as the fallback when the local engine
    ///           produced nothing or is unavailable
    ///   local → Local only
    ///   cloud → Cloud first, Local as the fallback; when cloud is not
    ///           available this behaves like auto
    ///
    /// If an engine throws or returns nothing, the next one in the plan is
    /// tried automatically. Cloud is an Advanced-License feature: if it isn't
    /// unlocked the cloud leg is skipped.
    /// </summary>
    public sealed class OcrCoordinator
    {
        private readonly WatermarkSettings _settings;
        private readonly CloudOcrProvider _cloud;
        private readonly PaddleLocalOcrProvider _local = new PaddleLocalOcrProvider();

        public OcrCoordinator(WatermarkSettings settings)
        {
            _settings = settings;
            // An empty or whitespace server URL falls back to the built-in endpoint.
            var url = string.IsNullOrWhiteSpace(settings.OcrServerUrl)
                ? "https://ocr.example/ocr.ashx"
                : settings.OcrServerUrl;
            // The licensee name is captured once, at construction, while CloudAvailable re-checks
            // the license on every read.
            _cloud = new CloudOcrProvider(url, LicenseService.LicensedTo);
        }

        public bool AdvancedUnlocked => LicenseService.IsFeatureUnlocked(PaidFeature.AdvancedOcr);

        /// <summary>True when the local engine in this install can run.</summary>
        public bool LocalAvailable => _local.IsAvailable;

        /// <summary>True only when cloud is unlocked AND the cloud provider is available.</summary>
        public bool CloudAvailable => AdvancedUnlocked && _cloud.IsAvailable;

        public bool AnyAvailable => LocalAvailable || CloudAvailable;

        /// <summary>'zh' for non-Chinese UIs, 'en' for Chinese UIs, unless a target is configured.</summary>
        public string DefaultTranslateTarget
        {
            get
            {
                // A configured target always wins, even when it matches the UI language.
                if (!string.IsNullOrWhiteSpace(_settings.OcrTranslateTarget))
                    return _settings.OcrTranslateTarget;
                return LocalizationService.CurrentLanguage == "zh" ? "en" : "zh";
            }
        }

        /// <summary>
        /// Runs the ordered provider plan until one yields a non-empty result. Every
        /// failure keeps its own entry in <see cref="OcrResult.Error"/>.
        /// </summary>
        public async System.Threading.Tasks.Task<OcrResult> RecognizeAsync(
            BitmapSource crop, System.Threading.CancellationToken ct = default)
        {
            // Options are rebuilt on every call, so the gating below affects only this request and
            // never writes back to the settings.
            var opt = OcrOptions.FromSettings(_settings);
            // Gate the paid extras here, in one place, rather than in every caller.
            if (!AdvancedUnlocked)
            {
                opt.TranslateTarget = null;
                opt.PreserveLayout = false;
            }

            var errors = new List<string>();
            // Kept so that an all-empty run returns the last engine's own result, with its
            // Provider and other fields, rather than a blank one.
            OcrResult? lastEmpty = null;
            // An empty plan, where no engine is available, skips the loop. The result is then
            // still classified, with Error left null.
            foreach (var (name, provider) in BuildPlan())
            {
                try
                {
                    var r = await provider.RecognizeAsync(crop, opt, ct);
                    if (!r.IsEmpty)
                    {
                        // Record which engines were skipped on the way here, even on
                        // the success path.
                        if (errors.Count > 0)
                            CrashLogger.Note("Ocr", $"已降级到 {name}：{string.Join(" | ", errors)}");
                        return r;
                    }
                    // Entries read as "Name=reason" and are joined with " | " in plan order.
                    errors.Add($"{name}=empty");
                    lastEmpty = r;
                }
                catch (System.OperationCanceledException) { throw; }
                catch (System.Exception ex)
                {
                    CrashLogger.Log(ex, "Ocr." + name);
                    errors.Add($"{name}={ex.Message}");
                }
            }

            // Classify the empty outcome at this single exit point so the UI can
            // tell a blank image apart from an image without recognisable text.
            var final = lastEmpty ?? new OcrResult();
            // This runs on every empty exit, including when every engine threw.
            final.Failure = OcrImageProbe.IsLikelyBlank(crop)
                ? OcrFailure.BlankImage
                : OcrFailure.NoText;
            final.Error = errors.Count == 0 ? null : string.Join(" | ", errors);
            return final;
        }

        /// <summary>
        /// Ordered recognition plan for the active preference. With <c>cloud</c>
        /// (and cloud available) cloud is the primary and local the fallback;
        /// <c>local</c> uses only the local engine; anything else tries local
        /// first and cloud second.
        /// </summary>
        private List<(string Name, IOcrProvider Provider)> BuildPlan()
        {
            // Case and surrounding spaces are ignored. Unknown values behave like auto.
            var pref = string.IsNullOrWhiteSpace(_settings.OcrEngine) ? "auto" : _settings.OcrEngine.Trim().ToLowerInvariant();
            var plan = new List<(string, IOcrProvider)>(2);

            // A cloud preference without cloud access drops to the auto branch below.
            if (pref == "cloud" && CloudAvailable)
            {
                // Cloud is primary; local follows as the fallback.
                plan.Add(("Cloud", _cloud));
                if (LocalAvailable)
                    plan.Add(("Local", _local));
            }
            else if (pref == "local")
            {
                // Local only: a local request never spends the cloud quota.
                if (LocalAvailable)
                    plan.Add(("Local", _local));
            }
            else
            {
                if (LocalAvailable)
                    plan.Add(("Local", _local));
                if (CloudAvailable)
                    plan.Add(("Cloud", _cloud));
            }
            return plan;
        }

        /// <summary>
        /// Translation through the cloud provider. Null when the cloud
        /// engine is unavailable — translation is a cloud-only capability.
        /// </summary>
        public System.Threading.Tasks.Task<OcrTranslation?> TranslateAsync(
            string text, string targetLang, System.Threading.CancellationToken ct = default)
        {
            // Requires the Advanced license as well as a working provider, because CloudAvailable
            // checks both.
            if (!CloudAvailable)
                return System.Threading.Tasks.Task.FromResult<OcrTranslation?>(null);
            return _cloud.TranslateAsync(text, targetLang, ct);
        }
    }
}
