using System;
using System.Threading;
using System.IO;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.LayerManager
{
	/// <summary> Starts deletion of a channel in a tile layer. Can be used asynchronously to prevent GUI from freezing.
	/// When started, uses FileSystemManipulator utility to remove unnecessary files.
	/// </summary>
	public class TileLayerChannelDeleter
	{
		/// <summary> Invoked when the delete operation starts
		/// </summary>
		public event EventHandler<ChannelDeleteStartedEventArgs> Started;

		/// <summary> Invoked when the delete operation finishes (with or without errors)
		/// </summary>
		public event EventHandler<ChannelDeleteFinishedEventArgs> Finished;

		/// <summary> Invoked from inside the <see cref="Run"/> method to signal delete operation progress.
		/// </summary>
		public event EventHandler<ChannelDeleteProgressChangedEventArgs> ProgressChanged;

		/// <summary> Service for histogram management.
		/// </summary>
		private IHistogramService histogramService 
		{ 
			get 
			{ 
				return MapsServices.GetService<IHistogramService>(); 
			} 
		}

		/// <summary> Service for image pyramids management.
		/// </summary>
		private IImagePyramidManager imagePyramidManager 
		{ 
			get 
			{ 
				return MapsServices.GetService<IImagePyramidManager>(); 
			} 
		}

		/// <summary> Service for suspending viewer.
		/// </summary>
		private IViewerSuspendService viewerSuspendService
		{
			get
			{
				return MapsServices.GetService<IViewerSuspendService>();
			}
		}

		/// <summary> Exception which caused operation to fail. If <see cref="Run"/> returns true, this returns null.
		/// </summary>
		public Exception ResultException
		{
			get
			{
				return resultException;
			}
		}

		private PerseusProject project;

		private TileLayer tileLayer;

		private ChannelDefinition channelToDelete;

		/// <summary> Holds the exception of the result of the operation. If <see cref="Run"/> returns true, 
		/// this is null.
		/// </summary>
		private Exception resultException;



		/// <summary> Creates instance of channel deleter.
		/// </summary>
		/// <param name="project">project in which the channel is located</param>
		/// <param name="tileLayer">tile layer from which to delete the channel</param>
		/// <param name="channel">channel to delete</param>
		public TileLayerChannelDeleter(PerseusProject project, TileLayer tileLayer, ChannelDefinition channel)
		{
			this.project = project;
			this.tileLayer = tileLayer;
			this.channelToDelete = channel;
			this.resultException = null;
		}

		/// <summary> Starts deleting the channel. When finished, <see cref="Finished"/> event is fired and <see cref="ResultException"/> set accordingly.
		/// </summary>
		/// <returns>Returns true if the delete operation was successful</returns>
		public bool Run()
		{
			// Started fires before any checks. If a check fails, Finished is raised with that
			// exception.
			OnDeleteStarted();
			try
			{
				ProcessChannelDeletion();
			}
			catch (Exception e)
			{
				// Catches every failure, including validation errors. The caller learns of it from
				// ResultException and from Finished, not from an exception thrown by Run.
				resultException = e;
				OnDeleteFinished(e);
				return false;
			}
			OnDeleteFinished();
			return true;
		}

		/// <summary> Processes img.ch files as well as directories representing channel pyramids in the given tile layer.
		/// </summary>
		private void ProcessChannelDeletion()
		{
			// Viewer drawing stays suspended for the whole operation and resumes when the context
			// is disposed, including when an exception is thrown.
			using (var tileLayerContext = viewerSuspendService.SuspendDrawing("Deleting channel in tile layer"))
			{
				// Channel positions come from the order of ChannelDefinitions. Every file path
				// below is built from this index, so the definition is only removed at the very
				// end, after all renames.
				int deleteId = this.tileLayer.ChannelDefinitions.IndexOf(channelToDelete);
				if (deleteId < 0)
				{
					throw new InvalidOperationException("Channel not found in layer.");
				}

				// The registration channel cannot be deleted. The check runs before any files
				// change.
				if (tileLayer.ReferenceChannelIndex == deleteId)
				{
					throw new InvalidOperationException("Cannot delete registration channel.");
				}

				//clear image pyramid
				imagePyramidManager.StopQueuedPyramidUpdates(tileLayer);
				// Queued pyramid updates are stopped before the pyramid is cleared, so no update
				// can write into a directory that is about to be moved.
				imagePyramidManager.ClearPyramid(this.channelToDelete.Guid, false);

				//load layer data into a stitching data store for saving later
				string tilesLocation = tileLayer.GetTilesLocation(this.project.FileSystemLocation);
				// Loaded before any file changes, so the save further down writes this data back
				// alongside the updated tiles.
				StitchingDataStore loadTileLayerStitchData =
					StitchingDataStoreManager.LoadTileLayerStitchData(tileLayer, this.project.FileSystemLocation);

				FileSystemManipulator fileSystemManipulator = new FileSystemManipulator();

				//add commands  to move higher channels one position down or delete them if it's the last one (for each tile)
				string currentDeleteChannelFilename;
				for (int i = 0; i < this.tileLayer.Columns; i++)
				{
					for (int j = 0; j < this.tileLayer.Rows; j++)
					{
						TileData tileData = this.tileLayer.Tiles[i, j];
						for (int k = 0; k < tileLayer.TimeFrames; k++)
						{
							for (int p = tileLayer.FirstPlaneIndex; p < (tileLayer.FirstPlaneIndex + tileLayer.Planes); p++)
							{
								// Each tile, time frame and plane runs a chain: delete the file of
								// the removed channel, then move channel m+1 onto slot m. With 4
								// channels and deleteId 1, channel 1 is deleted, 2 is moved to 1
								// and 3 to 2, so slot 3 is left empty.
								currentDeleteChannelFilename = Path.Combine(tilesLocation,
									tileData.GetImageFilename(deleteId, p, k));

								fileSystemManipulator.AddCommand(new FileSystemDeleteFileCommand(currentDeleteChannelFilename));
								// The delete must come before the moves and the moves must go
								// upward in order, because each move targets the slot that the
								// previous command has just freed. Reordering them would overwrite
								// a file that still holds data.
								for (int m = deleteId; m < this.tileLayer.ChannelDefinitions.Count - 1; m++)
								{
									string nextChannelName = Path.Combine(tilesLocation, tileData.GetImageFilename(m + 1, p, k));

									fileSystemManipulator.AddCommand(new FileSystemMoveFileCommand(nextChannelName, currentDeleteChannelFilename));
									currentDeleteChannelFilename = nextChannelName;
								}
							}
						}
					}
				}

				// -- remove deleted channel pyramid directory
				var currentPyramidLocation = PerseusImagePyramidManager.GetPyramidLocation(this.project, this.tileLayer, deleteId);
				// Pyramid directories are shifted down in the same way as the tile files: the
				// removed channel's directory is deleted first, then each higher one is moved into
				// the slot below it.
				fileSystemManipulator.AddCommand(new FileSystemDeleteDirCommand(currentPyramidLocation));

				// add commands to move higher channel pyramids one position down or delete them if it's the last one
				for (int i = deleteId + 1; i < this.tileLayer.ChannelDefinitions.Count; i++)
				{
					string nextPyramidLocation = PerseusImagePyramidManager.GetPyramidLocation(this.project, this.tileLayer, i);

					fileSystemManipulator.AddCommand(new FileSystemMoveDirCommand(nextPyramidLocation, currentPyramidLocation));
					currentPyramidLocation = nextPyramidLocation;
				}

				// prepare pause and flag for asynchronous execution
				ManualResetEvent fileSystemManipulatorFinished = new ManualResetEvent(false);
				// Written by the Finished handler and read after WaitOne, which orders the write
				// before the read. The wait blocks until Finished fires, so Run must always raise
				// Finished, even when it fails.
				Exception fileSystemManipulatorException = null;

				// attach event handlers
				fileSystemManipulator.ProgressChanged += (sender, e) =>
				{
					//update progress
					OnDeleteProgressChanged(e.ProgressPercentage);
				};

				fileSystemManipulator.Finished += (sender, e) =>
				{
					//finish
					fileSystemManipulatorException = e.Exception;
					fileSystemManipulatorFinished.Set();
				};

				// start file system manipulation
				fileSystemManipulator.Run();

				// wait for finish
				fileSystemManipulatorFinished.WaitOne();
				fileSystemManipulatorFinished.Dispose();

				// throw if there had been an exception during in file system manipulator
				if (fileSystemManipulatorException != null)
				{
					// If a file command fails, this is thrown before histograms, tile data,
					// parameters or definitions are changed. Files that were already moved stay as
					// they are.
					throw new IOException("I/O error during channel deletion.", fileSystemManipulatorException);
				}

				this.histogramService.UnregisterHistogram(channelToDelete.Guid);
				// Suspended while many filenames change at once, and turned back on right after.
				// An exception in the loop would leave it suspended.
				this.tileLayer.SuspendTileUpdates = true;
				// After the shift, the highest channel slot (Count - 1) no longer has a file, so
				// its filename is cleared in every tile. Count still includes the removed channel
				// at this point.
				for (int i = 0; i < this.tileLayer.Columns; i++)
				{
					for (int j = 0; j < this.tileLayer.Rows; j++)
					{
						TileData tileData = this.tileLayer.Tiles[i, j];
						for (int k = 0; k < tileLayer.TimeFrames; k++)
						{
							for (int p = tileLayer.FirstPlaneIndex; p < (tileLayer.FirstPlaneIndex + tileLayer.Planes); p++)
							{
								tileData.ClearImageFilename(
									this.tileLayer.ChannelDefinitions.Count - 1, p, k);
							}
						}
					}
				}
				this.tileLayer.SuspendTileUpdates = false;

				//Save layer data in project xml file
				StitchingDataStoreManager.SaveTileLayerStitchData(tileLayer,
					loadTileLayerStitchData, this.project.FileSystemLocation);

				// - update preprocess parameter file by removing deleted channel parameters

				string currentLocation = PerseusImagePyramidManager.GetPyramidLocation(project, tileLayer, -1);

				var parameters = MultiChannelPreprocessParameters.ReadFromFile(currentLocation);
				// Removed by index, so this has to happen while deleteId still matches the order
				// of the definitions.
				parameters.RemoveChannel(deleteId);
				parameters.WriteToFile(currentLocation);

				// Must come after every step that uses deleteId or the old Count.
				tileLayer.ChannelDefinitions.RemoveAt(deleteId); // remove deleted channel from tileLayer object

				// - recreate image pyramid metadata for tileLayer
				imagePyramidManager.RefreshTileLayer(tileLayer);
			}
		}

		private void OnDeleteStarted()
		{
			if(Started != null)
			{
				Started(this, new ChannelDeleteStartedEventArgs());
			}
		}

		/// <summary> Fires <see cref="Finished"/> when the operation finishes (with or without errors)
		/// </summary>
		/// <param name="exception">Exception in case of failure, otherwise null</param>
		private void OnDeleteFinished(Exception exception = null)
		{
			if(Finished != null)
			{
				Finished(this, new ChannelDeleteFinishedEventArgs(exception));
			}
		}

		/// <summary> Called from within <see cref="Run"/> whenever progress of the delete operation changes
		/// </summary>
		/// <param name="percentage">Percentage of the operation completed</param>
		private void OnDeleteProgressChanged(double percentage)
		{
			if (ProgressChanged != null)
			{
				ProgressChanged(this, new ChannelDeleteProgressChangedEventArgs(percentage));
			}
		}
	}

	/// <summary> Event args for the <see cref="TileLayerChannelDeleter.Started"/> event
	/// </summary>
	public class ChannelDeleteStartedEventArgs : EventArgs
	{

	}

	/// <summary> Event args for the <see cref="TileLayerChannelDeleter.Finished"/> event
	/// </summary>
	public class ChannelDeleteFinishedEventArgs : EventArgs
	{

		/// <summary> Exception in case of operation failure. If operation succeeded, this is null.
		/// </summary>
		public Exception Exception
		{
			get;
			private set;
		}

		/// <summary> Creates instance of arguments
		/// </summary>
		/// <param name="exception">Exception causing the failure, or null on success</param>
		public ChannelDeleteFinishedEventArgs(Exception exception)
		{
			Exception = exception;
		}
	}

	/// <summary> Event args for the <see cref="TileLayerChannelDeleter.ProgressChanged"/> event
	/// </summary>
	public class ChannelDeleteProgressChangedEventArgs : EventArgs
	{
		/// <summary> Percentage of current operation completed
		/// </summary>
		public double ProgressPercentage
		{
			get;
			private set;
		}

		/// <summary> Creates instance of arguments (operation progress changed)
		/// </summary>
		public ChannelDeleteProgressChangedEventArgs(double percentage)
		{
			ProgressPercentage = percentage;
		}
	}
}
