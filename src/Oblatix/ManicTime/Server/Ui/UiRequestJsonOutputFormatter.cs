/*
 * Holds one shared System.Text.Json output formatter built from the default UI request JSON
 * options.
 */
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiRequestJsonOutputFormatter
    {
        public static readonly SystemTextJsonOutputFormatter Default = new(UiRequestJsonOptions.Default);
    }
}
