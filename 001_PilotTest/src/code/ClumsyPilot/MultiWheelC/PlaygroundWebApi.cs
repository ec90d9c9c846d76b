/*
 * Wraps a robot playground's HTTP API as blocking static calls that read a robot's pose, post a
 * move target, and query, pause or resume motion. Each call builds its URL from a caller-given
 * base with trailing slashes trimmed, uses one shared HttpClient and waits synchronously. The
 * three posting calls throw on a non-success status.
 */
namespace MultiWheelC
{
  public static class PlaygroundWebApi
  {
    /// <summary>
    /// One client serves every call. Proxy lookup is off, and a request running past three seconds
    /// fails with a timeout exception.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseProxy = false }) { Timeout = System.TimeSpan.FromSeconds(3) };

    public struct Pose
    {
      public float X;
      public float Y;
      public float YawDeg;
    }

    public static Pose GetPose(string baseUrl, string robotName)
    {
      // The robot name is percent-escaped, so a name with spaces or slashes stays a single path
      // segment.
      string url = $"{baseUrl.TrimEnd('/')}/api/robots/{System.Uri.EscapeDataString(robotName)}";
      string json = Http.GetStringAsync(url).GetAwaiter().GetResult();
      var jo = Newtonsoft.Json.Linq.JObject.Parse(json);
      return new Pose
      {
        X = jo.Value<float>("x"),
        Y = jo.Value<float>("y"),
        YawDeg = jo.Value<float>("yawDeg")
      };
    }

    public static void Move(string baseUrl, string robotName, float x, float y, float yawDeg)
    {
      string url = $"{baseUrl.TrimEnd('/')}/api/robots/{System.Uri.EscapeDataString(robotName)}/move";
      // The body carries the keys x, y, yawDeg and clampToArena, and the last is always true.
      string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { x, y, yawDeg, clampToArena = true });
      using var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
      var resp = Http.PostAsync(url, content).GetAwaiter().GetResult();
      _ = resp.EnsureSuccessStatusCode();
    }

    public static bool MotionEnabled(string baseUrl)
    {
      string url = $"{baseUrl.TrimEnd('/')}/api/motion";
      string json = Http.GetStringAsync(url).GetAwaiter().GetResult();
      var jo = Newtonsoft.Json.Linq.JObject.Parse(json);
      return jo.Value<bool>("motionEnabled");
    }

    public static void ResumeMotion(string baseUrl)
    {
      string url = $"{baseUrl.TrimEnd('/')}/api/motion/resume";
      var resp = Http.PostAsync(url, content: null).GetAwaiter().GetResult();
      _ = resp.EnsureSuccessStatusCode();
    }

    public static void PauseMotion(string baseUrl, string feedback = "zero")
    {
      string url = $"{baseUrl.TrimEnd('/')}/api/motion/pause";
      // With the default argument the body is {"feedback":"zero"}.
      string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { feedback });
      using var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
      var resp = Http.PostAsync(url, content).GetAwaiter().GetResult();
      _ = resp.EnsureSuccessStatusCode();
    }
  }
}
