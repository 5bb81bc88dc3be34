/*
 * Contract that exposes a single read-only root Grid from a host.
 */
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Controls;

public interface ITuanRumahJendela
{
    Grid GridAkar { get; }
}
