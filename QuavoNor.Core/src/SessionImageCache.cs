/*
 * Keeps decoded images keyed by path and loads them in the background through the fetch and decode
 * delegates, driven entirely by the caller. Request queues paths, repeated Pump calls collect
 * finished fetches, decode and store them, and start new fetches up to the concurrency limit, and
 * TryGet reads the results. All state sits in plain collections with no locking, so calls need to
 * come from one thread at a time. Raw bytes kept in encoded let an image that fails isAlive be
 * decoded again without another fetch, and any failed load waits 30 seconds before it is retried.
 */
namespace QuavoNor.DraftBridge;

public sealed class SessionImageCache<T> : IDisposable where T : class {
	readonly Func<string, CancellationToken, Task<byte[]>> fetch;
	readonly Func<string, byte[], T> decode;
	readonly Action<T> release;
	readonly Func<T, bool> isAlive;
	/// <summary>
	/// Starts at its default minimum value, so the first Pump always runs the liveness sweep.
	/// </summary>
	DateTimeOffset nextAliveCheck;
	readonly Dictionary<string, T> images = new(StringComparer.Ordinal);
	readonly Dictionary<string, Task<byte[]>> tasks = new(StringComparer.Ordinal);
	readonly Dictionary<string, DateTimeOffset> retryAt = new(StringComparer.Ordinal);
	readonly HashSet<string> wanted = new(StringComparer.Ordinal), priority = new(StringComparer.Ordinal);
	/// <summary>
	/// The request order of wanted paths, which Pump follows when it starts fetches.
	/// </summary>
	readonly List<string> order = [];
	readonly Dictionary<string, byte[]> encoded = new(StringComparer.Ordinal);
	/// <summary>
	/// Pinned paths are never chosen for eviction and stay pinned until Dispose.
	/// </summary>
	readonly HashSet<string> pinned = new(StringComparer.Ordinal);
	/// <summary>
	/// Stamps from accessCounter, a logical clock; the smallest stamp marks the least recently used
	/// image.
	/// </summary>
	readonly Dictionary<string, long> accessed = new(StringComparer.Ordinal);
	/// <summary>
	/// Linked to the caller's token, passed to every fetch, and cancelled by Dispose, which also
	/// makes Pump a no-op.
	/// </summary>
	readonly CancellationTokenSource lifetime;
	readonly int concurrency;
	readonly int capacity;
	long accessCounter;
	bool disposed;
	public int Count => images.Count;
	public int InFlightCount => tasks.Count;
	public SessionImageCache(
		Func<string, CancellationToken, Task<byte[]>> fetch,
		Func<string, byte[], T> decode,
		Action<T> release,
		CancellationToken token,
		int concurrency = 4,
		int capacity = 1024,
		Func<T, bool>? isAlive = null
	) {
		if (concurrency < 1) throw new ArgumentOutOfRangeException(nameof(concurrency));
		if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
		this.capacity = capacity;
		this.isAlive = isAlive ?? (_ => true);
		this.fetch = fetch;
		this.decode = decode;
		this.release = release;
		this.concurrency = concurrency;
		lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
	}
	public void Request(string path, bool visible = false, bool permanent = false) {
		if (disposed || string.IsNullOrWhiteSpace(path)) return;
		if (permanent) pinned.Add(path);
		// Pinning above still applies to an image that is already loaded; only the queueing is
		// skipped.
		if (images.ContainsKey(path)) return;
		if (wanted.Add(path)) order.Add(path);
		if (visible) priority.Add(path);
	}
	public bool TryGet(string path, out T? image) {
		if (!images.TryGetValue(path, out image)) return false;
		// A dead image is dropped and queued again, and it is reported as missing until a later
		// Pump reloads it.
		if (!isAlive(image)) {
			Invalidate(path);
			image = null;
			return false;
		}
		accessed[path] = ++accessCounter;
		return true;
	}
	void Invalidate(string path) {
		images.Remove(path);
		accessed.Remove(path);
		Request(path);
	}
	public void Pump(DateTimeOffset now) {
		if (disposed || lifetime.IsCancellationRequested) return;
		if (now >= nextAliveCheck) {
			nextAliveCheck = now.AddSeconds(1);
			// Runs at most once a second because it calls isAlive on every stored image.
			foreach (var item in images.Where(p => !isAlive(p.Value)).ToArray()) Invalidate(item.Key);
		}
		foreach (var item in tasks.Where(p => p.Value.IsCompleted).ToArray()) {
			try {
				// Rethrows a failed or cancelled fetch, so the catch below schedules a retry for
				// it.
				var data = item.Value.GetAwaiter().GetResult();
				var image = decode(item.Key, data);
				// At capacity, the unpinned image with the oldest stamp is released along with its
				// bytes. If every image is pinned, the new image is released and the load counts
				// as failed.
				if (images.Count >= capacity) {
					var removable = images.Keys.Where(p => !pinned.Contains(p)).OrderBy(p => accessed[p]).FirstOrDefault();
					if (removable is null) {
						release(image);
						throw new InvalidOperationException("image_cache_full");
					}
					release(images[removable]);
					images.Remove(removable);
					accessed.Remove(removable);
					encoded.Remove(removable);
				}
				images[item.Key] = image;
				encoded[item.Key] = data;
				accessed[item.Key] = ++accessCounter;
				wanted.Remove(item.Key);
				order.Remove(item.Key);
				retryAt.Remove(item.Key);
				priority.Remove(item.Key);
			} catch {
				encoded.Remove(item.Key);
				retryAt[item.Key] = now.AddSeconds(30);
			}
			// The task is removed whether the load worked or not; a failed path stays in wanted
			// and order, so it is fetched again after its retry time.
			tasks.Remove(item.Key);
		}
		// Visible paths go first and the rest follow, each group in request order; for order [a,
		// b, c] with priority {c}, the scan is c, a, b.
		foreach (var path in order.Where(priority.Contains).Concat(order.Where(p => !priority.Contains(p)))) {
			if (tasks.Count >= concurrency) return;
			if (images.ContainsKey(path) || tasks.ContainsKey(path) || (retryAt.TryGetValue(path, out var retry) && now < retry)) continue;
			// Stored bytes become an already-completed task, so the next Pump decodes them without
			// fetching.
			try { tasks[path] = encoded.TryGetValue(path, out var bytes) ? Task.FromResult(bytes) : fetch(path, lifetime.Token); }
			catch { retryAt[path] = now.AddSeconds(30); }
		}
	}
	public void Dispose() {
		if (disposed) return;
		disposed = true;
		lifetime.Cancel();
		// Faults of abandoned fetches are observed so they are not left unobserved; these tasks
		// are never decoded.
		foreach (var task in tasks.Values) _ = task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
		foreach (var image in images.Values) release(image);
		images.Clear(); tasks.Clear(); wanted.Clear(); order.Clear(); priority.Clear(); retryAt.Clear(); pinned.Clear(); accessed.Clear(); encoded.Clear();
		lifetime.Dispose();
	}
}
