/*
 * Declares a contract for views: one parameterless refresh method that returns an awaitable Task.
 */
using System.Threading.Tasks;

namespace Valnoro.Desktop.Views;

public interface IRefreshableView
{
    Task RefreshAsync();
}
