/*
 * Checks the PC clock against an outside time source. When the clock is off by two minutes or
 * more, it asks the user to let an elevated helper process set it. When the clock is right but the
 * time zone's base offset is not UTC+3, it shows a warning that can open the OS date and time
 * settings. CheckOnceAsync runs once at Start and then on a six-hour timer, trying NTP hosts in
 * order, then the app's API time endpoint, then an HTTP Date header, and stops at the first that
 * answers. The toast windows are created on the UI thread, and the server time, stopwatch and
 * operation id they need are parked in fields until the user's answer comes back through
 * OnToastResponse or OnTzWarningResponse.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using ClassroomCrossApp.Core;
using ClassroomCrossApp.Helpers;
using ClassroomCrossApp.Views;
using GuerrillaNtp;

namespace ClassroomCrossApp.Services;

/// <summary>
/// Result of one check: the status chosen and the absolute gap in seconds between server and PC
/// UTC, which is 0 when no source answered or an exception was caught.
/// </summary>
public struct TimeSyncCheckResult
{
	public TimeSyncStatus Status;
	/// <summary>
	/// Pc zamani ile UTC arasindaki fark (sn).
	/// </summary>
	public double UtcDiffSeconds;

	public TimeSyncCheckResult(TimeSyncStatus status, double diff)
	{
		Status = status;
		UtcDiffSeconds = diff;
	}
}

/// <summary>
/// Sinif PC'lerinin saat senkronizasyonunu denetleyen servis.
/// NTP sunucusu -> API /time -> HTTP Date fallback zinciri, ilki çalışanı kullanır.
/// </summary>
public class TimeSyncService
{
	/// <summary>
	/// A UTC gap of this many seconds or more counts as skew; for example a 180 s gap triggers the
	/// set-time toast while a 119 s gap does not.
	/// </summary>
	private const int ThresholdSeconds = 120;
	private const int IntervalHours = 6;
	private const int NtpTimeoutSeconds = 5;
	private const int HttpTimeoutSeconds = 5;
	/// <summary>
	/// How long RunHelper blocks waiting for the helper process before giving up with -3.
	/// </summary>
	private const int HelperTimeoutMs = 30_000;
	/// <summary>
	/// Fixed offset used both to test the PC zone and to turn the API's local-time reply into UTC;
	/// no daylight saving is applied to it.
	/// </summary>
	private const int TrUtcOffsetHours = 3;

	/// <summary>
	/// Queried in this order; the first that answers wins.
	/// </summary>
	private static readonly string[] NtpServers = ["time.google.com", "tr.pool.ntp.org"];

	/// <summary>
	/// Points at the most recently constructed service.
	/// </summary>
	public static TimeSyncService? Instance { get; private set; }

	private readonly Window _ownerWindow;
	private Timer? _timer;
	/// <summary>
	/// Only touched on the UI thread and cleared by the window's Closed handler, so a non-null
	/// value means the skew toast is open.
	/// </summary>
	private TimeSyncToastWindow? _toast;
	private TimeSyncToastWindow? _tzWarningToast;
	/// <summary>
	/// Set when a timezone warning is opened and cleared when it closes or fails; CheckOnceAsync
	/// reads it to avoid stacking a second warning.
	/// </summary>
	private bool _tzWarningActive;
	// Toast acikken kullanilan op correlation id.
	private string _opId = "";
	// Server'dan alinan UTC + Stopwatch start zamanini kullaniyoruz.
	private DateTimeOffset _pendingServerUtc;
	/// <summary>
	/// Started when skew is detected; RunHelper adds its elapsed time to the server UTC so the
	/// value sent covers the time spent waiting for the user.
	/// </summary>
	private Stopwatch? _pendingSw;

	public TimeSyncService(Window ownerWindow)
	{
		_ownerWindow = ownerWindow;
		Instance = this;
	}

	/// <summary>
	/// The first check runs at once without being awaited; the timer then fires after six hours and
	/// every six hours after that, and its callback logs an exception instead of letting it escape.
	/// </summary>
	public void Start()
	{
		_ = CheckOnceAsync();
		_timer = new Timer(async _ =>
		{
			try { await CheckOnceAsync(); }
			catch (Exception ex) { Log.HataLoguYaz($"TimeSyncService timer hata: {ex}", "Start", ""); }
		}, null, TimeSpan.FromHours(IntervalHours), TimeSpan.FromHours(IntervalHours));
	}

	/// <summary>
	/// Disposing the timer stops later periodic checks but does not close an open toast or cancel a
	/// check already running.
	/// </summary>
	public void Stop()
	{
		try
		{
			_timer?.Dispose();
			_timer = null;
			Log.CalismaLogu("TimeSyncService durduruldu", "Stop", "");
		}
		catch { }
	}

	/// <summary>
	/// Does not throw: any exception becomes an Error result, and no answering source becomes
	/// NoSource.
	/// </summary>
	public async Task<TimeSyncCheckResult> CheckOnceAsync()
	{
		// Eight hex characters of a fresh GUID tag every log line of this check and of any toast
		// it opens.
		string opId = Guid.NewGuid().ToString("N")[..8];
		try
		{
			// TimeZoneInfo cache temizligi: set sonrasi TimeZoneInfo.Local eski olabilir, TR kontrolu icin once temizle
			TimeZoneInfo.ClearCachedData();
			Log.CalismaLogu("Saat kontrolü başladı", "CheckOnceAsync", opId);

			// 1) NTP
			DateTimeOffset? serverUtc = null;
			string source = "";
			foreach (var host in NtpServers)
			{
				// QueryNtp blocks, so it runs on the thread pool; each host gets its own
				// five-second timeout, so two failing hosts can take about ten seconds before the
				// fallbacks start.
				serverUtc = await Task.Run(() => QueryNtp(host, TimeSpan.FromSeconds(NtpTimeoutSeconds), opId));
				if (serverUtc is not null) { source = $"NTP {host}"; break; }
			}

			// 2) API fallback
			if (serverUtc is null)
			{
				serverUtc = await QueryApiTimeAsync(opId);
				if (serverUtc is not null) source = "API /time";
			}

			// 3) HTTP Date fallback
			if (serverUtc is null)
			{
				serverUtc = await QueryHttpDateAsync("https://www.google.com", opId);
				if (serverUtc is not null) source = "HTTP google";
			}

			if (serverUtc is null)
			{
				Log.HataLoguYaz("Tüm saat kaynakları (NTP + HTTP) erişilemedi", "CheckOnceAsync", opId);
				return new TimeSyncCheckResult(TimeSyncStatus.NoSource, 0);
			}

			// UTC kiyaslama (TZ bagimsiz).
			var pcTz = TimeZoneInfo.Local;
			var pcLocal = DateTime.Now;
			var pcUtc = DateTime.UtcNow;
			var serverUtcDt = serverUtc.Value.UtcDateTime;
			var serverAsTrLocal = serverUtcDt.AddHours(TrUtcOffsetHours);
			var serverInPcLocalTz = serverUtcDt.ToLocalTime();
			// Both sides are UTC, so the PC's zone does not affect the gap; for example server
			// 10:00:00 and PC 10:03:00 give 180 s.
			var diffSec = Math.Abs((serverUtcDt - pcUtc).TotalSeconds);
			var tzOffsetHours = pcTz.BaseUtcOffset.TotalHours;
			// Uses the base offset, so daylight saving is ignored; a base of +3 gives |3-3| = 0
			// and passes, while +2 gives 1 and fails, as does +3.5, because 0.5 is not below 0.5.
			var isTrTz = Math.Abs(tzOffsetHours - TrUtcOffsetHours) < 0.5;

			Log.CalismaLogu($"Saat alındı (kaynak: {source}). " +
				$"PC TZ: {pcTz.Id} (UTC{(tzOffsetHours>=0?"+":"")}{tzOffsetHours:0.#}h, DST aktif: {pcTz.IsDaylightSavingTime(pcLocal)}, TR mi: {isTrTz}). " +
				$"PC yerel: {pcLocal:dd.MM.yyyy HH:mm:ss} | PC UTC: {pcUtc:dd.MM.yyyy HH:mm:ss}. " +
				$"Sunucu UTC: {serverUtcDt:dd.MM.yyyy HH:mm:ss} | Sunucu TR: {serverAsTrLocal:dd.MM.yyyy HH:mm:ss} | Sunucu→PC yerel: {serverInPcLocalTz:dd.MM.yyyy HH:mm:ss}. " +
				$"UTC farkı: {diffSec:F1} sn (eşik {ThresholdSeconds}sn)",
				"CheckOnceAsync", opId);

			// Oncelik 1: UTC farki >= 120s ise toast goster (set yapacak butonla)
			if (diffSec >= ThresholdSeconds)
			{
				Log.CalismaLogu($"Saat farkı {diffSec:F0} sn, kullanıcıya soruluyor (set toast)", "CheckOnceAsync", opId);
				// The stopwatch starts after the server time has been read, so it measures from
				// here until the helper runs, not the network round trip.
				var displaySw = Stopwatch.StartNew();
				ShowToast(serverUtc.Value, serverInPcLocalTz, opId, displaySw);
				// Skew takes precedence, so the timezone check below is not reached on this path.
				return new TimeSyncCheckResult(TimeSyncStatus.ClockSkew, diffSec);
			}

			// Oncelik 2: UTC saat dogru ama TZ TR degilse uyar
			if (!isTrTz)
			{
				// The flag is set inside a posted UI callback, so a check that runs before that
				// callback executes still sees false; the null check in ShowTzWarningToast covers
				// that case.
				if (_tzWarningActive)
				{
					Log.CalismaLogu("TZ uyarı toast'ı zaten açık, ikincisi açılmadı", "CheckOnceAsync", opId);
					return new TimeSyncCheckResult(TimeSyncStatus.TzMismatch, diffSec);
				}
				Log.CalismaLogu($"Saat (UTC) doğru ama PC TZ TR değil: {pcTz.Id} (UTC{(tzOffsetHours>=0?"+":"")}{tzOffsetHours:0.#}h). TZ uyarı toast'ı açılıyor.",
					"CheckOnceAsync", opId);
				ShowTzWarningToast(pcTz, opId);
				return new TimeSyncCheckResult(TimeSyncStatus.TzMismatch, diffSec);
			}

			Log.CalismaLogu($"Saat ve TZ doğru, fark {diffSec:F0} sn", "CheckOnceAsync", opId);
			return new TimeSyncCheckResult(TimeSyncStatus.Ok, diffSec);
		}
		catch (Exception ex)
		{
			Log.HataLoguYaz($"TimeSyncService beklenmeyen hata: {ex}", "CheckOnceAsync", opId);
			return new TimeSyncCheckResult(TimeSyncStatus.Error, 0);
		}
	}

	/// <summary>
	/// Sends one synchronous NTP query to UDP port 123 of the host; any failure, including timeout
	/// or DNS, is logged and turned into null so the caller moves to the next source.
	/// </summary>
	private static DateTimeOffset? QueryNtp(string host, TimeSpan timeout, string opId)
	{
		try
		{
			var ep = new DnsEndPoint(host, 123);
			var client = new NtpClient(ep, timeout);
			var clock = client.Query();
			Log.CalismaLogu($"NTP saati alındı: {host}", "QueryNtp", opId);
			return clock.UtcNow;
		}
		catch (Exception ex)
		{
			Log.CalismaLogu($"NTP sunucusu erişilemedi: {host} - {ex.Message}", "QueryNtp", opId);
			return null;
		}
	}

	private static async Task<DateTimeOffset?> QueryApiTimeAsync(string opId)
	{
		try
		{
			// Trims any trailing slash from the configured endpoint, so both forms give a single
			// slash before time.
			string url = Settings.EndPointUrl.TrimEnd('/') + "/time";
			using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds) };
			var response = await client.GetAsync(url);
			// Surrounding quotes and whitespace are stripped, so a quoted string reply still
			// parses.
			var raw = (await response.Content.ReadAsStringAsync() ?? "").Trim().Trim('"').Trim();

			// Expects local time in the fixed dd.MM.yyyy HH:mm:ss form; the status code is not
			// checked, so an error body simply fails to parse and returns null.
			if (DateTime.TryParseExact(raw, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var localDt))
			{
				// Treats the parsed value as UTC+3 local time; for example 14:00:00 becomes
				// 11:00:00 UTC.
				var utc = localDt.AddHours(-TrUtcOffsetHours);
				return new DateTimeOffset(utc, TimeSpan.Zero);
			}
			Log.HataLoguYaz($"/api/time yaniti parse edilemedi: '{raw}'", "QueryApiTimeAsync", opId);
			return null;
		}
		catch (Exception ex)
		{
			Log.CalismaLogu($"/api/time erişilemedi: {ex.Message}", "QueryApiTimeAsync", opId);
			return null;
		}
	}

	/// <summary>
	/// Reads only the response's Date header, which has whole-second precision.
	/// </summary>
	private static async Task<DateTimeOffset?> QueryHttpDateAsync(string url, string opId)
	{
		try
		{
			using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds) };
			HttpResponseMessage response;
			try
			{
				// HEAD avoids downloading the body; if it throws, a plain GET is tried, and a
				// failure there falls to the outer catch.
				response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
			}
			catch
			{
				response = await client.GetAsync(url);
			}

			if (response.Headers.Date.HasValue)
			{
				return response.Headers.Date.Value.ToUniversalTime();
			}
			return null;
		}
		catch (Exception ex)
		{
			Log.CalismaLogu($"HTTP Date erişilemedi ({url}): {ex.Message}", "QueryHttpDateAsync", opId);
			return null;
		}
	}

	/// <summary>
	/// Returns before the toast exists, because the work is posted to the UI thread; if a skew
	/// toast is already open, the new one and its values are dropped, leaving the earlier server
	/// time and stopwatch in place.
	/// </summary>
	private void ShowToast(DateTimeOffset serverUtc, DateTime serverInPcLocalTz, string opId, Stopwatch sw)
	{
		try
		{
			Dispatcher.UIThread.Post(() =>
			{
				try
				{
					if (_toast != null) return; // cift toast engeli (CheckOnce overlap)
					// These fields carry this check's data to OnToastResponse, which the toast
					// calls later.
					_pendingServerUtc = serverUtc;
					_pendingSw = sw;
					_opId = opId;

					var pcLocalStr = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
					var serverStr = serverInPcLocalTz.ToString("dd.MM.yyyy HH:mm:ss");
					_toast = new TimeSyncToastWindow(pcLocalStr, serverStr, OnToastResponse);
					// Clearing on close is what lets a later check show a new toast.
					_toast.Closed += (_, _) => { _toast = null; };
					// A hidden owner can't own a window; the toast is Topmost and off the taskbar by itself.
					if (_ownerWindow.IsVisible) _toast.Show(_ownerWindow); else _toast.Show();
				}
				catch (Exception ex)
				{
					Log.HataLoguYaz($"ShowToast iç hata: {ex.Message}", "ShowToast", opId);
					_toast = null;
				}
			});
		}
		catch (Exception ex)
		{
			Log.HataLoguYaz($"ShowToast hata: {ex.Message}", "ShowToast", opId);
		}
	}

	/// <summary>
	/// Same pattern as ShowToast for the timezone warning, with _tzWarningActive mirroring whether
	/// _tzWarningToast is open.
	/// </summary>
	private void ShowTzWarningToast(TimeZoneInfo tz, string opId)
	{
		try
		{
			Dispatcher.UIThread.Post(() =>
			{
				try
				{
					if (_tzWarningToast != null) return;
					_tzWarningActive = true;
					var offsetH = tz.BaseUtcOffset.TotalHours;
					_tzWarningToast = TimeSyncToastWindow.CreateTzWarning(tz.Id, offsetH, OnTzWarningResponse);
					_tzWarningToast.Closed += (_, _) => { _tzWarningToast = null; _tzWarningActive = false; };
					if (_ownerWindow.IsVisible) _tzWarningToast.Show(_ownerWindow); else _tzWarningToast.Show();
				}
				catch (Exception ex)
				{
					Log.HataLoguYaz($"ShowTzWarningToast iç hata: {ex.Message}", "ShowTzWarningToast", opId);
					_tzWarningToast = null;
					_tzWarningActive = false;
				}
			});
		}
		catch (Exception ex)
		{
			Log.HataLoguYaz($"ShowTzWarningToast hata: {ex.Message}", "ShowTzWarningToast", opId);
			_tzWarningActive = false;
		}
	}

	/// <summary>
	/// Declining only logs and returns without closing the toast here; accepting opens the OS
	/// settings and then closes the warning on the UI thread, which clears the flag through the
	/// Closed handler.
	/// </summary>
	private void OnTzWarningResponse(bool accepted)
	{
		if (!accepted)
		{
			Log.CalismaLogu("TZ uyarısı kapatıldı (kullanıcı görmezden geldi)", "OnTzWarningResponse", "");
			return;
		}
		Log.CalismaLogu("Kullanıcı 'Ayarları Aç' butonuna bastı, ms-settings:dateandtime açılıyor", "OnTzWarningResponse", "");
		OpenDateTimeSettings();
		// Ayarlar acildiginda toast'i kapat
		try
		{
			Dispatcher.UIThread.Post(() => { try { _tzWarningToast?.Close(); } catch { } });
		}
		catch { }
	}

	/// <summary>
	/// Picks a settings launcher per OS; on any other OS nothing is started, and a launch failure
	/// is logged rather than thrown.
	/// </summary>
	private static void OpenDateTimeSettings()
	{
		try
		{
			if (OperatingSystem.IsWindows())
				Process.Start(new ProcessStartInfo("ms-settings:dateandtime") { UseShellExecute = true });
			else if (OperatingSystem.IsLinux())
				Process.Start(new ProcessStartInfo("gnome-control-center", "datetime") { UseShellExecute = true });
			else if (OperatingSystem.IsMacOS())
				Process.Start(new ProcessStartInfo("open", "/System/Library/PreferencePanes/DateAndTime.prefPane") { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			Log.HataLoguYaz($"Tarih/saat ayarları açılamadı: {ex.Message}", "OpenDateTimeSettings", "");
		}
	}

	/// <summary>
	/// Reads the values ShowToast stored, so it relies on ShowToast having run for the current
	/// toast. On acceptance the helper runs on the thread pool because RunHelper blocks for up to
	/// 30 s; success closes the toast, and failure keeps it open with a mapped error message.
	/// </summary>
	private void OnToastResponse(bool accepted)
	{
		string opId = _opId;
		if (!accepted)
		{
			Log.CalismaLogu("Kullanıcı saat güncellemesini reddetti", "OnToastResponse", opId);
			return;
		}
		Log.CalismaLogu("Kullanıcı saat güncellemesini kabul etti", "OnToastResponse", opId);

		// Stopwatch kompansasyonu: arka planda calis, helper exit ayri
		var baseUtc = _pendingServerUtc;
		var sw = _pendingSw;
		var toast = _toast;
		_ = Task.Run(() =>
		{
			int exitCode = RunHelper(baseUtc, sw, opId);
			if (exitCode == 0)
			{
				Log.CalismaLogu("Saat başarıyla güncellendi", "OnToastResponse", opId);
				// Toast'i kapat
				Dispatcher.UIThread.Post(() => { try { toast?.Close(); } catch { } });
			}
			else
			{
				Log.HataLoguYaz($"Helper exit code {exitCode}, saat güncellenmedi", "OnToastResponse", opId);
				toast?.ShowError(MapErrorMessage(exitCode));
			}
		});
	}

	/// <summary>
	/// Returns negative codes for its own failures and otherwise the helper's exit code, which
	/// MapErrorMessage turns into text.
	/// </summary>
	private static int RunHelper(DateTimeOffset baseUtc, Stopwatch? sw, string opId)
	{
		// Stopwatch kompansasyonu: server saati alindiktan sonra gecen sure eklenir
		var effectiveUtc = baseUtc + (sw?.Elapsed ?? TimeSpan.Zero);
		// Whole seconds in invariant culture, passed as the helper's --utc argument.
		var utcStr = effectiveUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

		Log.CalismaLogu($"Helper başlatılıyor. Hedef UTC: {utcStr} | PC TZ'sinde karşılığı: {effectiveUtc.UtcDateTime.ToLocalTime():dd.MM.yyyy HH:mm:ss} | " +
						$"Stopwatch kompansasyonu: {sw?.ElapsedMilliseconds ?? 0}ms", "RunHelper", opId);

		// Setting the clock is only attempted on Windows.
		if (!OperatingSystem.IsWindows())
		{
			Log.CalismaLogu("Bu platformda otomatik saat ayarı desteklenmiyor", "RunHelper", opId);
			return -6;
		}

		try
		{
			string exePath = Path.Combine(AppContext.BaseDirectory, "Updater.Update.exe");
			if (!File.Exists(exePath))
			{
				Log.HataLoguYaz($"Helper exe bulunamadı: {exePath}", "RunHelper", opId);
				return -1;
			}

			// The runas verb with shell execute asks for elevation before the helper from the
			// app's base directory starts.
			var psi = new ProcessStartInfo
			{
				FileName = exePath,
				Arguments = $"--mode=settime --utc={utcStr}",
				Verb = "runas",
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			using var proc = Process.Start(psi);
			// Process.Start can return null when no new process is started.
			if (proc == null) return -2;
			if (!proc.WaitForExit(HelperTimeoutMs))
			{
				Log.HataLoguYaz("Helper exe 30sn içinde tamamlanmadı", "RunHelper", opId);
				return -3;
			}
			int code = proc.ExitCode;
			Log.CalismaLogu($"Helper bitti. exitCode={code} | PC yerel (set sonrası): {DateTime.Now:dd.MM.yyyy HH:mm:ss} | PC UTC (set sonrası): {DateTime.UtcNow:dd.MM.yyyy HH:mm:ss}",
				"RunHelper", opId);
			return code;
		}
		catch (Win32Exception)
		{
			// A Win32Exception at start is treated as the user cancelling the elevation prompt,
			// giving -4.
			Log.HataLoguYaz("Helper exe başlatılamadı (UAC iptal?)", "RunHelper", opId);
			return -4;
		}
		catch (Exception ex)
		{
			Log.HataLoguYaz($"RunHelper hatası: {ex.Message}", "RunHelper", opId);
			return -5;
		}
	}

	/// <summary>
	/// Codes -2, -3 and -5, and any other helper code, fall to the generic message.
	/// </summary>
	private static string MapErrorMessage(int code) => code switch
	{
		-1 => "Güncelleyici bulunamadı.",
		-4 => "İşlem iptal edildi.",
		-6 => "Bu platformda otomatik saat ayarı desteklenmiyor.",
		1 => "Geçersiz format.",
		2 => "Saat ayarlanamadı.",
		3 => "Beklenmedik hata.",
		_ => "Saat güncellenemedi."
	};
}
