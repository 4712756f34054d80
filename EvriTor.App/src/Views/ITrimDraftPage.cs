/*
 * Contract for pages holding a trim draft: query unsaved edits, discard them, or cancel trim work
 * synchronously or asynchronously.
 */
using System.Threading.Tasks;

namespace EvriTor.App.Views
{
    internal interface ITrimDraftPage
    {
        bool HasUnsavedTrim { get; }

        void DiscardTrim();

        void CancelTrimWork();

        Task CancelTrimWorkAsync();
    }
}
