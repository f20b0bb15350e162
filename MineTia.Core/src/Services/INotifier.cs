/*
 * Defines a single call that delivers an alert event, with a sound flag.
 */
namespace MineTia.Core.Services;

public interface INotifier
{
  void Notify(AlertEvent e, bool sound);
}
