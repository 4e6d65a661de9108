/*
 * Lists the three choices a software-update dialog returns: later, install, exit.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;

namespace evvoVel.Views;

public enum SoftwareUpdateDialogAction
{
    Later,
    Install,
    Exit
}
