using System.Diagnostics;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// In-app review prompt. This build has no store prompt, so a request reports that nothing
/// was shown and the button falls back to just thanking the person.
/// </summary>
public interface IReviewService
{
	bool CanRequestReview { get; }
	Task<bool> RequestReviewAsync();
	Task<bool> OpenRatePageAsync();
}

public class ReviewService : IReviewService
{
	/// <summary>
	/// Always false, so RequestReviewAsync returns false without trying.
	/// </summary>
	public bool CanRequestReview
	{
		get
		{
			return false;
		}
	}

	public Task<bool> RequestReviewAsync()
	{
		if (!CanRequestReview) return Task.FromResult(false);

		try
		{
			return Task.FromResult(false);
		}
		catch (Exception ex)
		{
			Debug.WriteLine("Review prompt failed: " + ex.Message);
			return Task.FromResult(false);
		}
	}

	/// <summary>The store page itself, for a person on a platform that offers no prompt.</summary>
	public async Task<bool> OpenRatePageAsync()
	{
		var page = StoreLinks.RatePage();
		if (page == null) return false;
		// Returns whether a page opened; a failure is written to debug output only.
		try { return await Launcher.Default.OpenAsync(page); }
		catch (Exception ex) { Debug.WriteLine("Opening the store page failed: " + ex.Message); return false; }
	}
}
