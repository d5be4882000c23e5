/*
 * Stages reported while an item is processed, saved or printed.
 */
using System.Windows;
using System.Windows.Controls;

namespace _IXDEZA
{
    public enum ProcessEventType
    {
        Processing, ProcessEnd, Error,
        PreSaved, Saved,// 另存为
        Printed
    }
}
