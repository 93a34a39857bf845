/*
 * Decides when to show an in-app satisfaction prompt or a store review request, and sends feedback
 * with an offline queue. Eligibility and the enable/disable setting are read from and posted to
 * the server's prompt-state endpoint. A per-instance flag stops further prompts once one has been
 * shown. SendAsync tries one POST, and when that fails with no status code recorded, the request
 * is stored in Preferences as JSON, capped at ten. FlushQueueAsync resends stored items, and a
 * static semaphore serializes each read-modify-write of that queue.
 */
using PrivaVio.Core.DTOs;
namespace PrivaVio.MAUI.Services;
// Feedback prompts and the send queue. The prompt state (how often shown,
// any snooze) lives on the server (POST feedback/prompt-state); only the queue
// of unsent submissions is kept locally.
public interface IFeedbackPrompts
{
    Task<bool> ShouldShowSatisfactionAsync();
    Task MarkSatisfactionShownAsync();
    Task DismissSatisfactionAsync();
    Task OnHappyMomentAsync();
    Task RecordGroupOpenedAsync();
    Task<FeedbackSendResult> SendAsync(int? score, string topic, string message, bool contactAllowed);
    Task FlushQueueAsync();
    Task<bool?> GetSatisfactionEnabledAsync();
    Task<bool> SetSatisfactionEnabledAsync(bool enabled);
}

public class FeedbackPrompts : IFeedbackPrompts
{
    private const string QueueKey = "feedback_queue";
    /// <summary>
    /// Static, so all instances share one lock around the Preferences queue; without it a flush and
    /// an enqueue could each read the old list, and one write would lose the other's change.
    /// </summary>
    private static readonly SemaphoreSlim QueueLock = new(1, 1);
    private readonly IApiService _api;
    private readonly IReviewService _review;
    /// <summary>
    /// Set once a satisfaction prompt is marked shown or a review is requested; after that,
    /// ShouldShowSatisfactionAsync and OnHappyMomentAsync return early for the rest of this
    /// instance's life.
    /// </summary>
    private bool _promptShownThisSession;

    public FeedbackPrompts(IApiService api, IReviewService review) {
        _api = api;
        _review = review;
    }

    private static string AppVersion => PrivaVio.MAUI.Services.AppVersion.Display;

    /// <summary>
    /// Maps the four known platforms to fixed lowercase names; any other platform falls back to its
    /// lowercased enum name.
    /// </summary>
    private static string Platform =>
        DeviceInfo.Current.Platform == DevicePlatform.WinUI ? "windows" :
        DeviceInfo.Current.Platform == DevicePlatform.Android ? "android" :
        DeviceInfo.Current.Platform == DevicePlatform.iOS ? "ios" :
        DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ? "macos" :
        DeviceInfo.Current.Platform.ToString().ToLowerInvariant();

    private static string OsVersion => $"{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}";

    /// <summary>
    /// The version is escaped because it is placed in a query string.
    /// </summary>
    private Task<FeedbackPromptStateDto?> GetStateAsync() =>
        _api.GetAsync<FeedbackPromptStateDto>("feedback/prompt-state?appVersion=" + Uri.EscapeDataString(AppVersion));

    private Task PostEventAsync(string evt) =>
        _api.PostAsync<FeedbackPromptEventRequest, object>("feedback/prompt-state",
            new FeedbackPromptEventRequest(evt, AppVersion));

    public async Task<bool> ShouldShowSatisfactionAsync() {
        if (_promptShownThisSession || SessionHealth.HadError) return false;
        var state = await GetStateAsync();
        // A null state, meaning the fetch returned nothing, counts as not eligible.
        return state?.EligibleForSatisfactionPrompt == true;
    }

    public async Task MarkSatisfactionShownAsync() {
        _promptShownThisSession = true;
        await PostEventAsync("satisfaction_shown");
    }

    public Task DismissSatisfactionAsync() => PostEventAsync("satisfaction_dismissed");

    public async Task OnHappyMomentAsync() {
        try {
            // The local checks run first, so the server is not queried when a prompt is already
            // ruled out.
            if (_promptShownThisSession || SessionHealth.HadError || !_review.CanRequestReview) return;
            var state = await GetStateAsync();
            if (state?.EligibleForReviewRequest != true) return;

            // The flag is set before the event post and the review call, so a throw in either
            // still blocks a second request; the catch below only logs.
            _promptShownThisSession = true;
            await PostEventAsync("review_requested");
            await _review.RequestReviewAsync();
        } catch (Exception ex) {
            System.Diagnostics.Debug.WriteLine("Review request skipped: " + ex.Message);
        }
    }

    public async Task RecordGroupOpenedAsync() {
        try { await _api.PostAsync<object, object>("feedback/activity", new { }); }
        catch { /* best‑effort */ }
    }

    public async Task<FeedbackSendResult> SendAsync(int? score, string topic, string message, bool contactAllowed) {
        var request = new SubmitFeedbackRequest(
            score, topic, message, contactAllowed, Platform, AppVersion, OsVersion);

        var result = await TrySendAsync(request);
        // Only failures with no status code are queued. A 429 comes back as TooMany, and any other
        // failed response that has a status is returned as Failed without being queued.
        if (result.Outcome == FeedbackSendOutcome.Failed && _api.LastStatusCode == null) {
            await EnqueueAsync(request);
            return new FeedbackSendResult(FeedbackSendOutcome.Queued, null);
        }

        return result;
    }

    private async Task<FeedbackSendResult> TrySendAsync(SubmitFeedbackRequest request) {
        var response = await _api.PostAsync<SubmitFeedbackRequest, SubmitFeedbackResponse>("feedback", request);
        if (response != null)
            return new FeedbackSendResult(FeedbackSendOutcome.Sent, null);

        // 429 is HTTP Too Many Requests, reported as its own outcome so callers can tell rate
        // limiting apart from other errors.
        if (_api.LastStatusCode == 429)
            return new FeedbackSendResult(FeedbackSendOutcome.TooMany, _api.LastError);

        return new FeedbackSendResult(FeedbackSendOutcome.Failed, _api.LastError);
    }

    public async Task FlushQueueAsync() {
        await QueueLock.WaitAsync();
        try {
            var queue = ReadQueue();
            if (queue.Count == 0) return;

            var remaining = new List<SubmitFeedbackRequest>();
            foreach (var item in queue) {
                var result = await TrySendAsync(item);
                // Sent items and failures that carried a status code are both dropped; only
                // failures with no status code are written back, in their original order.
                if (result.Outcome == FeedbackSendOutcome.Failed && _api.LastStatusCode == null)
                    remaining.Add(item);
            }

            WriteQueue(remaining);
        } finally {
            QueueLock.Release();
        }
    }

    private static async Task EnqueueAsync(SubmitFeedbackRequest request) {
        await QueueLock.WaitAsync();
        try {
            var queue = ReadQueue();
            queue.Add(request);
            // Keeps the newest ten: with ten already stored, adding one gives eleven, and the
            // oldest is discarded.
            WriteQueue(queue.TakeLast(10).ToList());
        } finally {
            QueueLock.Release();
        }
    }

    private static List<SubmitFeedbackRequest> ReadQueue() {
        try {
            var json = Preferences.Default.Get(QueueKey, string.Empty);
            return string.IsNullOrEmpty(json)
                ? new List<SubmitFeedbackRequest>()
                : System.Text.Json.JsonSerializer.Deserialize<List<SubmitFeedbackRequest>>(json) ?? new();
        } catch {
            return new List<SubmitFeedbackRequest>();
        }
    }

    private static void WriteQueue(List<SubmitFeedbackRequest> queue) {
        // An empty queue removes the key instead of storing an empty array, which ReadQueue then
        // reads back as the empty-string case.
        if (queue.Count == 0)
            Preferences.Default.Remove(QueueKey);
        else
            Preferences.Default.Set(QueueKey, System.Text.Json.JsonSerializer.Serialize(queue));
    }

    // The satisfaction prompt state comes from the server, not from Preferences.
    public async Task<bool?> GetSatisfactionEnabledAsync() {
        var state = await GetStateAsync();
        // Null means the state could not be read; otherwise the server's disabled flag is
        // inverted.
        return state == null ? null : !state.SatisfactionPromptDisabled;
    }

    public async Task<bool> SetSatisfactionEnabledAsync(bool enabled) {
        await PostEventAsync(enabled ? "enable_satisfaction" : "disable_satisfaction");
        // Success is judged from the API's last-call fields, so they must be read straight after
        // this post.
        return _api.LastStatusCode == null && _api.LastError == null;
    }
}
