/*
 * Builds a projection layer from a multi-plane tile layer by merging each tile's planes into one
 * image per channel with MipCreator. Start runs on the caller's thread: it checks the job type,
 * creates and registers the new layer, then queues CreateMipProcess on the thread pool. That
 * worker sets up the creator, walks the grid through CreateMip, and reports Error, Stopped or
 * Completed. Stop only raises a flag that the worker checks between channels and tiles. State and
 * Progress write each change onto the current job before raising their events.
 */
using Common.SAL.Microscope;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Rendario.Applications.Perseus.JobDirector
{
    /// <summary>
    /// Maximum Intensity Projection (MIP) generator class for jobs
    /// </summary>
    public class MipJobEngine : IJobEngine
    {
        #region Private members
        private IPluginContainer pluginContainer;
        private MipJob currentJob;
        private static readonly Guid engineGuid = new Guid(@"{70CD175B-FE58-494D-814B-C09FD2629109}");
        private MipCreator mipCreator;
        /// <summary>
        /// Drive Progress; both are reset at the start of each run.
        /// </summary>
        private int totalTiles;
        private int completedTiles;
        private TileLayer mipTileLayer;
        private TileLayer sourceTileLayer;
        /// <summary>
        /// Set by Stop on the caller's thread, read by the worker loop, cleared at the start of
        /// CreateMip.
        /// </summary>
        private bool stopProcess;
        private JobState jobState;
        private double progress;
        /// <summary>
        /// These services are looked up on every access rather than held.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private IImageDataService imageDataService => MapsServices.GetService<IImageDataService>();
        private ISelectionService selectionService => MapsServices.GetService<ISelectionService>();
        private string currentActivityDescription = string.Empty;
        #endregion

        #region Constructors

        #endregion

        #region IJobEngine implementation
        public Guid EngineGuid => engineGuid;
        public bool UsesMicroscope => false;

        public void Initialize(IPluginContainer pluginContainer)
        {
            this.pluginContainer = pluginContainer;
        }

        /// <summary>
        /// create MipThread
        /// </summary>
        /// <param name="o">dummy</param>
        private void CreateMipProcess(object o)
        {
            try
            {
                // Running is set only once the creator exists, and Stop requires Running, so Stop
                // throws during setup.
                State = JobState.Pending;

                mipTileLayer = currentJob.MipTileLayer;
                sourceTileLayer = currentJob.SourceTileLayer;

                // Progress counts tile positions, not channels: a 3 by 4 grid gives 12, and each
                // finished tile adds 1/12.
                totalTiles = (int)(currentJob.SourceTileLayer.Rows * currentJob.SourceTileLayer.Columns);
                completedTiles = 0;
                Progress = 0;

                // Convert throws for techniques other than maximum and sum; the catch below turns
                // that into an Error event.
                mipCreator = new MipCreator(currentJob.InverseProjection, Convert(currentJob.Technique));

                State = JobState.Running;

                CreateMip();
            }
            catch (Exception e)
            {
                OnError(e);
                return;
            }
            finally
            {
                // Runs after a finish, a stop or a failure alike; on failure only Error is raised,
                // never Stopped or Completed.
                mipCreator?.Close();
                State = JobState.Idle;
            }

            if (stopProcess)
            {
                OnStopped();
                return;
            }
            OnCompleted();
        }

        private Maps.Common.Utils.ProjectionTechnique Convert(Project.ProjectionTechnique projectionTechnique)
        {
            switch (projectionTechnique)
            {
                // The two enums are separate types mapped member by member.
                case Project.ProjectionTechnique.MAXIMUM:
                    return Maps.Common.Utils.ProjectionTechnique.MAXIMUM;
                case Project.ProjectionTechnique.SUM:
                    return Maps.Common.Utils.ProjectionTechnique.SUM;
                default:
                    throw new NotSupportedException(@"Unknown ProjectionTechnique: " + projectionTechnique.ToString());
            }
        }

        /// <summary>
        /// generate the mip with the mip helper
        /// </summary>
        public void CreateMip()
        {
            stopProcess = false;
            // With no planes nothing is written and the layers are never locked; the worker then
            // reports Completed with progress still at zero.
            if (currentJob.PlaneList == null || currentJob.PlaneList.Count == 0)
            {
                return;
            }

            try
            {
                // Both layers hold an acquisition lock for the whole loop, and the finally block
                // releases it after an exception or an early return for a stop.
                LockTileLayers();

                // The output is collapsed to one plane and one time frame, with display and
                // reference plane set to that plane.
                mipTileLayer.Planes = 1;
                mipTileLayer.TimeFrames = 1;
                mipTileLayer.DisplayPlane = 0;
                mipTileLayer.ReferencePlane = 0;
                if (mipTileLayer.ReferenceChannelIndex < 0)
                {
                    mipTileLayer.ReferenceChannelIndex = 0;
                }

                // Tiles are walked in a serpentine order: with 3 columns the order is (0,0),
                // (0,1), (0,2), (1,2), (1,1), (1,0), then row 2 left to right again.
                bool sweepBackwards = false;
                for (int rowIndex = 0; rowIndex < sourceTileLayer.Rows; rowIndex++)
                {
                    int colStart = sweepBackwards ? (int)sourceTileLayer.Columns - 1 : 0;
                    int colSweepDelta = sweepBackwards ? -1 : 1;

                    // The condition flips with the direction, so a backward row ends after column
                    // 0.
                    for (int colIndex = colStart; sweepBackwards ? colIndex >= 0 : colIndex < (int)sourceTileLayer.Columns; colIndex += colSweepDelta)
                    {
                        for (int channelIndex = 0; channelIndex < sourceTileLayer.ChannelDefinitions.Count; ++channelIndex)
                        {
                            // A stop skips the remaining channels of the current tile, then leaves
                            // at the check below without counting that tile.
                            if (!stopProcess)
                            {
                                // The name is requested for plane 0 and time frame 0, matching the
                                // single-plane layout set above.
                                string imageFilename = imageDataService.GetTileFilename(rowIndex, colIndex, 0, channelIndex, 0, null);
                                string destinationFullFilename = mipTileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, imageFilename);
                                List<string> inputImageNames = new List<string>(currentJob.PlaneList.Count);
                                foreach (var planeIndex in currentJob.PlaneList)
                                {
                                    // One input per listed plane, always from the source's last
                                    // time frame; Tiles is indexed column first, then row.
                                    inputImageNames.Add(sourceTileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, sourceTileLayer.Tiles[colIndex, rowIndex].GetImageFilename(channelIndex, planeIndex, sourceTileLayer.TimeFrames - 1)));
                                }

                                // When the source layer is aligned the resulting image is unaligned even when the RefPlane is unchanged.
                                // Choosing a plane close to the focus plan will reduce distortion.
                                int refPlanePos=currentJob.PlaneList.Count / 2;
                                // Example: 5 planes give position 2, the middle one; 4 planes also
                                // give position 2, the upper of the two middle planes.
                                string metaData = CreateMetadata(sourceTileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, sourceTileLayer.Tiles[colIndex, rowIndex].GetImageFilename(channelIndex, currentJob.PlaneList[refPlanePos], sourceTileLayer.TimeFrames - 1)));

                                // Make sure that the Reset-call before AddImages is kept since it ensures proper state for further consecutive calls of the MipCreator.
                                mipCreator.Reset();
                                mipCreator.AddImages(inputImageNames);
                                mipCreator.SaveToFile(metaData, destinationFullFilename);

                                // The filename is cleared, the tile is marked acquired and neither
                                // in progress nor queued, then the filename is set to the new
                                // image.
                                mipTileLayer.Tiles[colIndex, rowIndex].SetImageFilename(channelIndex, 0, 0, "");
                                mipTileLayer.Tiles[colIndex, rowIndex].Acquired = true;
                                mipTileLayer.Tiles[colIndex, rowIndex].InProgress = false;
                                mipTileLayer.Tiles[colIndex, rowIndex].Queued = false;
                                mipTileLayer.Tiles[colIndex, rowIndex].SetImageFilename(channelIndex, 0, 0, imageFilename);
                            }
                        }

                        if (stopProcess)
                        {
                            return;
                        }
                        completedTiles++;
                        // Example: with 12 tiles, the third finished tile gives 3 / 12 = 0.25.
                        Progress = (double)completedTiles / totalTiles;
                    }
                    sweepBackwards = !sweepBackwards;
                }
            }
            finally
            {
                GC.Collect();
                UnlockTileLayers();
            }
        }

        private string CreateMetadata(string sourceImagePath)
        {
            // SW-4418 Somewhat controversial fix: Get some metadata from the source/most inner image.
            // At the moment Perseus does not store any metadata in the written images but the TCS service, being fed with the tile filepaths, potentially requires some. 
            // Currently Microscope MetadataXmlString contains imageSize and nAveraging matching documentation.

            XmlDocument xDoc = null;

            using (ImageFileHelper imgFileHelper = new ImageFileHelper(sourceImagePath))
            {
                // The second lookup is tried only when the first returns null; if both are null
                // the output gets empty metadata.
                string outerXML = imgFileHelper.GetTiffTag(0x10e, 0) ?? imgFileHelper.GetTiffTag(0x877b, 1);

                if (outerXML!=null)
                {
                    using (var sr = new StringReader(outerXML))
                    using (var xtr = new XmlTextReader(sr))
                    {
                        // With no resolver, external DTDs and entities in the tag text are not
                        // fetched.
                        xtr.XmlResolver = null;
                        xDoc = new XmlDocument();
                        // Text that is not well-formed XML makes Load throw; nothing here catches
                        // it, so the run ends through the Error event.
                        xDoc.Load(xtr);
                    }
                }
            }

            if (xDoc != null)
            {
                using (var sw = new Utf8StringWriter())
                {
                    using (var xtw = new XmlTextWriter(sw))
                    {
                        // Writing through the UTF-8 writer makes the XML declaration name UTF-8
                        // rather than the UTF-16 a plain StringWriter reports.
                        xDoc.Save(xtw);
                    }
                    return sw.ToString();
                }
            }
            else
            {
                return "";
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }

        private void LockTileLayers()
        {
            // Must be paired with UnlockTileLayers, as CreateMip's finally block does.
            sourceTileLayer.AddAcquisitionLock();
            mipTileLayer.AddAcquisitionLock();
        }
        private void UnlockTileLayers()
        {
            sourceTileLayer.RemoveAcquisitionLock();
            mipTileLayer.RemoveAcquisitionLock();
        }

        public bool CanServeJob(IJob job)
        {
            return job is MipJob;
        }

        /// <summary>
        /// Only the job type is checked; errorTuple is always null.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;

            return CanServeJob(job);
        }

        public bool CanStartJob(IJob job, out string reason)
        {
            if (!CanServeJob(job))
            {
                reason = "Engine cannot server the job.";
                return false;
            }

            MipJob mipJob = job as MipJob;

            // Starting needs an existing source layer with every tile acquired and more than one
            // plane to project.
            if (!((mipJob.SourceTileLayer != null) && mipJob.SourceTileLayer.AllTilesAreAcquired
            && (mipJob.SourceTileLayer.Planes > 1)))
            {
                reason = "The source tile set " + mipJob.SourceTileLayer?.DisplayName + " is not ready for MIP calculation.";
                return false;
            }

            reason = "";
            return true;
        }

        public IJob CurrentJob => currentJob;

        public bool CanStart => true;
        public event EventHandler CanStartChanged;
        public void OnCanStartChanged()
        {
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Start(IJob job)
        {
            if (!(job is MipJob))
            {
                throw new NotSupportedException("Wrong job type given");
            }

            currentJob = (MipJob)job;
            // currentJob is set first because the Progress and State setters write through to it.
            Progress = 0;
            sourceTileLayer = currentJob.SourceTileLayer;
            // The output layer is created and selected here, before any work is queued, so it is
            // in the project while its tiles are filled.
            CreateMipLayer(currentJob.SourceTileLayer, currentJob.MipLayerName);

            ThreadPool.QueueUserWorkItem(CreateMipProcess);
        }

        private void CreateMipLayer(TileLayer sourceTileLayer, string mipLayerName)
        {
            LayerGroup layerGroup = projectService.CurrentProject.GetCurrentLayerGroup();
            TileLayer mipTileLayer = sourceTileLayer.Copy(true, true, true);
            // The job's name is then made unique within the current layer group.
            mipTileLayer.DisplayName = mipLayerName;
            projectService.CurrentProject.AssignUniqueLayerName(layerGroup, mipTileLayer, true);
            mipTileLayer.Origin = mipTileLayer.Origin.Copy(true, true);

            ITileLayer adaptedSourceTileLayer = Maps.Plugins.Data.Adapters.CreateAdapter(sourceTileLayer);
            ITileLayer adaptedMipTileLayer = Maps.Plugins.Data.Adapters.CreateAdapter(mipTileLayer);

            // Managers for the layer's plugin are tried in turn; the first that can serve the
            // source and returns true from OnCopyGrid ends the search, and if none does the layer
            // is kept anyway.
            var tileLayerManagerPlugins = pluginContainer.GetServices<ITileLayerManager>(mipTileLayer.PluginGuid);
            foreach (var manager in tileLayerManagerPlugins)
            {
                if (manager.CanServe(adaptedSourceTileLayer))
                {
                    if (manager.OnCopyGrid(adaptedSourceTileLayer, adaptedMipTileLayer))
                    {
                        break;
                    }
                }
            }

            mipTileLayer.Visible = true;
            mipTileLayer.IsGeneratedLayer = true;
            mipTileLayer.Permissions = Maps.Plugins.DataTypes.LayerPermission.Delete | Maps.Plugins.DataTypes.LayerPermission.Rename | Maps.Plugins.DataTypes.LayerPermission.Write | Maps.Plugins.DataTypes.LayerPermission.Read | Maps.Plugins.DataTypes.LayerPermission.Move;
            // CreateMipProcess reads the output layer from the job, so it is stored here before
            // the worker is queued.
            this.currentJob.MipTileLayer = mipTileLayer;
            layerGroup.Layers.Add(mipTileLayer);

            selectionService.SelectLayer(adaptedMipTileLayer);
        }

        public void Stop()
        {
            if (State != JobState.Running)
            {
                throw new System.InvalidOperationException(
                    "Can only stop when running or paused.");
            }

            State = JobState.Stopping;
            // The state shows Stopping at once; it returns to Idle and Stopped is raised only when
            // the worker sees the flag.
            stopProcess = true;
        }

        public bool SupportsStop => true;

        public JobState State
        {
            get => jobState;
            private set
            {
                if (value != jobState)
                {
                    jobState = value;
                    currentJob.JobState = value;
                    OnStateChanged();
                }
            }
        }

        public event EventHandler StateChanged;
        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public double Progress
        {
            get => progress;
            private set
            {
                // double.Epsilon is the smallest positive double, so any real change is applied
                // and repeating the same value raises nothing.
                if (Math.Abs(progress - value) > double.Epsilon)
                {
                    progress = value;
                    currentJob.Progress = value;
                    OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;
        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;
        private void OnStopped()
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Completed;
        private void OnCompleted()
        {
            // The worker's finally block already set the job to Idle through State; this makes
            // Completed the job's final state while the engine reports Idle.
            currentJob.JobState = JobState.Completed;
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public string CurrentActivityDescription
        {
            get => currentActivityDescription;
            private set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        public event EventHandler CurrentActivityDescriptionChanged;
        private void OnCurrentActivityDescriptionChanged()
        {
            CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<JobErrorEventArgs> Error;
        private void OnError(Exception ex)
        {
            Error?.Invoke(this, new JobErrorEventArgs(ex));
        }

        public event EventHandler<WarningEventArgs> Warning;
        private void OnWarning(string warningMessage, out bool canContinue)
        {
            // With no subscriber the run may continue; otherwise the handler's CanContinue
            // decides, starting from true.
            if (Warning != null)
            {
                var e = new WarningEventArgs(warningMessage, true);
                Warning(this, e);
                canContinue = e.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        private bool disposed = false;

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Only the creator is released, and only when disposing; the finalizer passes
                // false and frees nothing.
                if (mipCreator != null)
                {
                    mipCreator.Dispose();
                    mipCreator = null;
                }
            }
        }

        ~MipJobEngine()
        {
            OnDispose(false);
        }

        #endregion IJobEngine implementation
    }
}
