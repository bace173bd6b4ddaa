/*
 * Shares a ShareRequest asynchronously and yields a boolean result.
 */
namespace JalleDor.Platform;

public interface IShareService {
	Task<bool> ShareAsync(ShareRequest request);
}
