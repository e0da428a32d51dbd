/*
 * Pairs the phone with a node through a one-time link code, keeps the resulting binding in secure
 * storage, and sends sharing choices, location samples and health statuses to the node's
 * phone-device API. Initialize loads the binding once. Refresh and SetSharing reconcile a pending
 * sharing choice with the node under a single-slot gate. Capture uploads throttled samples only
 * while the node still reports sharing on. Unsent samples and health statuses stay in storage for
 * RetryPending, and an Unauthorized reply in Send wipes every stored key and stops native
 * location.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;

namespace BranoNex;

public static class PhoneLocationClient
{
  const string BindingKey = "ixvovik.location-binding-v1", SampleKey = "ixvovik.location-pending-v1";
  static readonly HttpClient http = new();
  /// <summary>
  /// Single-slot lock shared by Refresh, SetSharing and Capture; Capture tries it with a zero
  /// timeout, so a sample arriving while another call holds it is skipped rather than queued.
  /// </summary>
  static readonly SemaphoreSlim gate = new(1, 1);
  static PhoneBinding? binding;
  static bool loaded;
  const string HealthKey = "ixvovik.location-health-v1";
  /// <summary>
  /// Time of the last accepted position post, kept only in memory, so after a restart the first
  /// sample is never throttled.
  /// </summary>
  static DateTime lastUpload;
  public static event Action<string>? Changed;
  public static PhoneBinding? Binding => binding;
  public static bool Enabled { get; private set; }
  public static string? Status { get; private set; }

  public static void Notice(string value)
  {
    Status = value;
    // Status changes at once on the calling thread, while Changed is raised on the main thread so
    // UI handlers can touch views.
    MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke(value));
  }

  public static async Task Initialize()
  {
    if (loaded) return;
    var raw = await SecureStorage.Default.GetAsync(BindingKey);
    binding = raw is null ? null : JsonSerializer.Deserialize<PhoneBinding>(raw);
    // A pending choice the node has not yet accepted wins over the last confirmed value, so the
    // app shows the user's latest choice after a restart.
    Enabled = binding?.PendingSharing ?? binding?.SharingEnabled ?? false;
    loaded = true;
  }

  static Task Save() => SecureStorage.Default.SetAsync(BindingKey, JsonSerializer.Serialize(binding));

  static async Task<HttpResponseMessage> Send(string path, HttpMethod method, object? body = null, CancellationToken cancellation = default)
  {
    var current = binding ?? throw new InvalidOperationException("Connect this phone first.");
    // The stored origin must come back unchanged from NodeOrigin; otherwise the request is refused
    // before the token header is attached.
    if (NavigationPolicy.NodeOrigin(current.Origin) != current.Origin)
      throw new InvalidOperationException("Invalid node address.");
    using var request = new HttpRequestMessage(method, current.Origin + "/api/phone-device/" + path);
    request.Headers.Add("X-IxvoVik-Phone", current.Token);
    if (body is not null) request.Content = JsonContent.Create(body);
    var response = await http.SendAsync(request, cancellation);
    // Unauthorized means the token was revoked: binding, pending sample and health status are all
    // erased before the error reaches the caller.
    if (response.StatusCode == HttpStatusCode.Unauthorized)
    {
      response.Dispose();
      Enabled = false;
      NativePhoneLocation.Stop();
      binding = null;
      SecureStorage.Default.Remove(BindingKey);
      SecureStorage.Default.Remove(SampleKey);
      SecureStorage.Default.Remove(HealthKey);
      throw new InvalidOperationException("Phone connection revoked. Connect this phone again.");
    }
    if (!response.IsSuccessStatusCode)
    {
      response.Dispose();
      throw new InvalidOperationException("Your node could not accept the phone update.");
    }
    return response;
  }

  public static async Task Pair(string link)
  {
    var parsed = Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri);
    var origin = parsed ? NavigationPolicy.NodeOrigin(link) : null;
    if (origin is null || uri is null || !uri.Fragment.StartsWith("#phone=")) throw new InvalidOperationException("Paste the phone connection link from Family Hub.");
    var code = uri.Fragment["#phone=".Length..];
    // The code must be exactly 48 hex characters, checked before any network call.
    if (code.Length != 48 || !code.All(Uri.IsHexDigit)) throw new InvalidOperationException("Invalid phone connection code.");
    if (binding is not null) throw new InvalidOperationException("This phone is already connected. Revoke its connection on the node before resetting the app to connect a different person.");
    using var response = await http.PostAsJsonAsync(origin + "/api/phone-device/redeem", new { Code = code });
    if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Connection code expired or was already used. Create a new one in Family Hub.");
    var grant = await response.Content.ReadFromJsonAsync<PhoneGrant>() ?? throw new InvalidOperationException("Invalid connection response.");
    binding = new(origin, grant.Token, grant.Name, grant.Child);
    await Save();
    // Discards any sample saved under an earlier binding.
    SecureStorage.Default.Remove(SampleKey);
    await Refresh();
  }

  public static async Task Refresh()
  {
    await Initialize();
    if (binding is null) return;
    await gate.WaitAsync();
    try
    {
      // A refresh that waited at the gate may find the binding wiped by a revocation meanwhile.
      if (binding is null) return;
      // The pending choice is pushed before reading state so the state reflects it; it is cleared
      // only after the node accepts, so a failed PUT leaves it for the next Refresh.
      if (binding.PendingSharing is { } desired)
      {
        using (await Send("sharing", HttpMethod.Put, new { Enabled = desired }))
        {
          binding = binding with { PendingSharing = null };
          await Save();
        }
      }
      using var response = await Send("state", HttpMethod.Get);
      var state = await response.Content.ReadFromJsonAsync<DeviceState>() ?? throw new InvalidOperationException("Invalid phone status.");
      Enabled = state.Enabled;
      binding = binding with { SharingEnabled = Enabled };
      await Save();
      if (!Enabled)
      {
        NativePhoneLocation.Stop();
        SecureStorage.Default.Remove(SampleKey);
        Notice("Location sharing off.");
      }
      else Notice($"Sharing enabled for {state.Name}. " + (state.ReceivedUtc is { } at ? $"Last update {at.ToLocalTime():t}" : "Waiting for a location."));
    }
    catch (Exception error) { Notice(error.Message); }
    finally { gate.Release(); }
  }

  public static async Task SetSharing(bool enabled)
  {
    await Initialize();
    if (binding is null) return;
    await gate.WaitAsync();
    try
    {
      // The choice is saved as pending before contacting the node, so an offline toggle survives
      // and is retried by the next Refresh.
      binding = binding with { PendingSharing = enabled };
      await Save();
      Enabled = enabled;
      if (!enabled)
      {
        NativePhoneLocation.Stop();
        SecureStorage.Default.Remove(SampleKey);
      }
    }
    finally { gate.Release(); }
    // Refresh runs only after the gate is released because it takes the same non-reentrant
    // semaphore; native tracking starts only if the node confirmed sharing.
    await Refresh();
    if (enabled && Enabled) await NativePhoneLocation.Start();
  }

  public static async Task Capture(PhoneSample sample, CancellationToken cancellation = default)
  {
    // For example, a sample captured six minutes ago is dropped, as is one arriving 15 seconds
    // after the last upload.
    if (binding is null || !Enabled || sample.CapturedUtc < DateTime.UtcNow.AddMinutes(-5) || DateTime.UtcNow - lastUpload < TimeSpan.FromSeconds(20)) return;
    if (!await gate.WaitAsync(0)) return;
    try
    {
      // Checked again under the gate because SetSharing may have switched sharing off meanwhile;
      // PendingSharing false is an off choice the node has not yet seen.
      if (!Enabled || binding.PendingSharing is false) return;
      // Saved before any network call so RetryPending can resend it if the node is unreachable.
      await SecureStorage.Default.SetAsync(SampleKey, JsonSerializer.Serialize(sample));
      // The node's current state is read first so a disable made on the node stops tracking here.
      using var stateResponse = await Send("state", HttpMethod.Get, null, cancellation);
      var state = await stateResponse.Content.ReadFromJsonAsync<DeviceState>(cancellation);
      if (state?.Enabled != true)
      {
        Enabled = false;
        NativePhoneLocation.Stop();
        SecureStorage.Default.Remove(SampleKey);
        Notice("Location sharing off on your node.");
        return;
      }
      using (await Send("position", HttpMethod.Post, sample, cancellation))
      {
        SecureStorage.Default.Remove(HealthKey);
        lastUpload = DateTime.UtcNow;
        SecureStorage.Default.Remove(SampleKey);
        Notice("Location shared with your family at " + DateTime.Now.ToString("t"));
      }
    }
    catch (Exception)
    {
      // Send nulls the binding on Unauthorized, which is how revocation is told apart from other
      // failures.
      Notice(binding is null
        ? "Phone connection revoked. Connect this phone again."
        : "Waiting for your node. Your latest location is saved securely on this phone.");
    }
    finally { gate.Release(); }
  }

  public static async Task RetryPending()
  {
    var health = await SecureStorage.Default.GetAsync(HealthKey);
    // If Health gets past its checks it deletes the pending sample, so a stored health status
    // takes precedence over a saved location.
    if (health is not null) await Health(health);
    var raw = await SecureStorage.Default.GetAsync(SampleKey);
    if (raw is null) return;
    var sample = JsonSerializer.Deserialize<PhoneSample>(raw);
    // Uses the same five-minute window as Capture; a null or older sample is removed instead.
    if (sample is not null && sample.CapturedUtc > DateTime.UtcNow.AddMinutes(-5)) await Capture(sample);
    else SecureStorage.Default.Remove(SampleKey);
  }

  public static async Task Health(string status)
  {
    if (binding is null || !Enabled) return;
    // Stored first so RetryPending can resend the status when the node cannot be reached.
    await SecureStorage.Default.SetAsync(HealthKey, status);
    // A stale location must be removed before its family alert so no surface
    // keeps presenting old data as the current location.
    SecureStorage.Default.Remove(SampleKey);
    try
    {
      using (await Send("health", HttpMethod.Post, new { Status = status }))
        SecureStorage.Default.Remove(HealthKey);
    }
    catch { }
    Notice(status == "permission-denied"
      ? "Location permission is disabled. Your guardian is notified when the node is reachable."
      : "Location is temporarily unavailable.");
  }

  /// <summary>
  /// Shape of the redeem response used to build the binding.
  /// </summary>
  sealed record PhoneGrant(string Token, string Name, bool Child);
}
