/*
 * Relays stitch completions: TileSetStitched packs the source tile layer, the resulting image
 * layer and the target file name into event args and raises OnTileSetStitched, doing nothing when
 * there are no subscribers.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;

using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.JobDirector.Services
{
    public class StitchingNotificationService : ICoreStitchingNotificationService, IStitchingNotificationService
    {
        public void TileSetStitched(ITileLayer tileLayerThatWasStitched, IImageLayer resultingStitchedLayer, string stitchJobTargetFileName) =>
            this.OnTileSetStitched?.Invoke(this, new TileSetStitchedCompletionEventArgs(tileLayerThatWasStitched, resultingStitchedLayer, stitchJobTargetFileName));

        public event EventHandler<TileSetStitchedCompletionEventArgs> OnTileSetStitched;
    }
}
