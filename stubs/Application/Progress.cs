// Replaces the platform's progress reporting (JetBrains.Application.Progress): the indicator and its null form.
namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator
  {
    void Start(int units);
    void Advance(double units = 1);
    string CurrentItemText { get; set; }
    bool IsCanceled { get; }
    void Stop();
  }

  /// <summary>
  /// Takes progress reports and drops them; never cancelled.
  /// </summary>
  public sealed class NullProgressIndicator : IProgressIndicator
  {
    public static IProgressIndicator Create() => new NullProgressIndicator();

    public void Start(int units)
    {
    }

    public void Advance(double units = 1)
    {
    }

    public string CurrentItemText { get; set; }

    public bool IsCanceled => false;

    public void Stop()
    {
    }
  }
}
