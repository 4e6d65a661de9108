/*
 * Names the two outcomes a trial-limit modal reports back: later or upgrade.
 */
using System.Windows;
using System.Windows.Controls;

namespace evvoVel.Views.Dialog;

public enum TrialLimitModalResult
{
    Later,
    Upgrade
}
