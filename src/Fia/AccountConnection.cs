/*
 * Sends account requests to a server whose address is given in ws or wss form, converting it to
 * the matching http or https address first. Authenticate posts a name and password to the register
 * or login route. Only a successful login stores Token, Name and the trimmed Endpoint, and
 * Validate and Logout reuse them as a Bearer header. Clear empties all three.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Fia;

public sealed class AccountConnection {
	/// <summary>
	/// A single client is shared by every request, and each send gives up after 20 seconds.
	/// </summary>
	private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
	public string Token { get; private set; } = "";
	public string Name { get; private set; } = "";
	public string Endpoint { get; private set; } = "";

	public static Uri Url(string endpoint, string path) {
		Uri u = new(endpoint.Trim());
		if (u.Scheme != "wss" && u.Scheme != "ws") throw new InvalidOperationException("서버 주소는 wss:// 형식이어야 합니다.");
		if (u.Scheme == "ws" && !u.IsLoopback) throw new InvalidOperationException("외부 서버 로그인은 wss:// 보안 연결이 필요합니다.");
		if (u.UserInfo.Length > 0) throw new InvalidOperationException("서버 주소에 계정 정보를 넣지 마세요.");
		return new UriBuilder(u) { Scheme = u.Scheme == "wss" ? "https" : "http", Path = path, Query = "", Fragment = "" }.Uri;
	}

	public async Task Authenticate(string endpoint, string name, string password, bool register) {
		using var req = new HttpRequestMessage(HttpMethod.Post, Url(endpoint, register ? "/auth/register" : "/auth/login"));
		req.Content = new StringContent(JsonSerializer.Serialize(new { name, password }), Encoding.UTF8, "application/json");
		using var res = await _http.SendAsync(req);
		using JsonDocument body = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
		if (!res.IsSuccessStatusCode) throw new InvalidOperationException(body.RootElement.TryGetProperty("error", out var err) ? err.GetString() : "계정 요청에 실패했습니다.");
		// Registering stores nothing, so a caller must still log in afterwards to get a token.
		if (!register) {
			Token = body.RootElement.GetProperty("token").GetString()!;
			Name = body.RootElement.GetProperty("name").GetString()!;
			Endpoint = endpoint.Trim();
		}
	}

	public async Task<bool> Validate() {
		if (Token.Length == 0) return false;
		using var req = new HttpRequestMessage(HttpMethod.Get, Url(Endpoint, "/auth/me"));
		req.Headers.Authorization = new("Bearer", Token);
		using var res = await _http.SendAsync(req);
		return res.IsSuccessStatusCode;
	}

	public async Task Logout() {
		// Clear sits in finally, so local state is wiped even when the request throws, and the
		// response status is never checked.
		try { if (Token.Length > 0) { using var req = new HttpRequestMessage(HttpMethod.Post, Url(Endpoint, "/auth/logout")); req.Headers.Authorization = new("Bearer", Token); using var res = await _http.SendAsync(req); } }
		finally { Clear(); }
	}

	public void Clear() { Token = ""; Name = ""; Endpoint = ""; }
}
