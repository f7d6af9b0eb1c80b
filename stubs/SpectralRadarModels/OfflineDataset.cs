// Stand-in for the device models library's offline dataset: recorded frames in a simple file format of its own.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Microsoft.TeamFoundation.MVVM;
using Microsoft.Win32;
using SpectralRadarBase;
using SpectralRadarCS;

namespace SpectralRadarModels
{
    /// <summary>
    /// Frames saved as a binary file: the Magic bytes, the frame count, then per frame its width, height and
    /// float values.
    /// </summary>
    public class OfflineDataset : IOfflineDatasetModel, INotifyPropertyChanged
    {
        public const string Extension = ".rvf";

        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RenbeVel frames 1");

        private readonly List<Data2D> frames;
        private readonly DateTime created;
        private int currentFrame;

        /// <summary>
        /// A new, unsaved dataset of recorded frames.
        /// </summary>
        public OfflineDataset(IEnumerable<Data2D> frames)
        {
            this.frames = frames.ToList();
            this.Display = new DisplayProxy();
            this.created = DateTime.Now;
            this.ExportFile = new RelayCommand(param => this.Export());
            this.CurrentFrame = 0;
        }

        #region Properties

        public DatasetModeType DatasetMode
        {
            get { return DatasetModeType.Offline; }
        }

        public bool IsAcquisitionDataset
        {
            get { return false; }
        }

        public IList<string> DataTemplateDisplay
        {
            get { return new List<string> { "OfflineDataset_Display" }; }
        }

        public long UsedMemory
        {
            get { return this.frames.Sum(f => (long)f.Values.Length * sizeof(float)); }
        }

        public string Name
        {
            get { return this.FileName != null ? Path.GetFileName(this.FileName) : "Recording " + this.created.ToString("HH:mm:ss"); }
        }

        public string FileName { get; private set; }

        public bool IsSaved { get; private set; }

        public int FrameCount
        {
            get { return this.frames.Count; }
        }

        /// <summary>
        /// Index of the last frame, the frame slider's maximum.
        /// </summary>
        public int LastFrame
        {
            get { return this.frames.Count - 1; }
        }

        /// <summary>
        /// Index of the frame that Display shows.
        /// </summary>
        public int CurrentFrame
        {
            get
            {
                return this.currentFrame;
            }
            set
            {
                this.currentFrame = Math.Max(0, Math.Min(value, this.frames.Count - 1));
                this.Display.Image = this.frames.Count > 0 ? this.frames[this.currentFrame] : null;
                this.Display.ImageUpdated();
                this.OnPropertyChanged("CurrentFrame");
            }
        }

        public DisplayProxy Display { get; private set; }

        /// <summary>
        /// Asks for a text file and writes the current frame into it, one image row per line.
        /// </summary>
        public ICommand ExportFile { get; private set; }

        #endregion

        #region Events

        public event EventHandler<SpectralRadarBase.ErrorEventArgs> ErrorOccurred;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region File access

        /// <summary>
        /// Reads a file written by Save; throws InvalidDataException for any other file.
        /// </summary>
        public static OfflineDataset Load(string file)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                try
                {
                    if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
                    {
                        throw new InvalidDataException("This is not a RenbeVel frames file.");
                    }
                    int count = reader.ReadInt32();
                    if (count < 0)
                    {
                        throw new InvalidDataException("The file is damaged.");
                    }
                    var frames = new List<Data2D>();
                    for (int i = 0; i < count; ++i)
                    {
                        int width = reader.ReadInt32();
                        int height = reader.ReadInt32();
                        if (width <= 0 || height <= 0 || (long)width * height * sizeof(float) > reader.BaseStream.Length - reader.BaseStream.Position)
                        {
                            throw new InvalidDataException("The file is damaged.");
                        }
                        Data2D frame = new Data2D(width, height);
                        for (int j = 0; j < frame.Values.Length; ++j)
                        {
                            frame.Values[j] = reader.ReadSingle();
                        }
                        frames.Add(frame);
                    }
                    return new OfflineDataset(frames) { FileName = file, IsSaved = true };
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidDataException("The file is incomplete.");
                }
            }
        }

        public void Save(string file)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(Magic);
                writer.Write(this.frames.Count);
                foreach (Data2D frame in this.frames)
                {
                    writer.Write(frame.Width);
                    writer.Write(frame.Height);
                    foreach (float value in frame.Values)
                    {
                        writer.Write(value);
                    }
                }
            }
            this.FileName = file;
            this.IsSaved = true;
            this.OnPropertyChanged("FileName");
            this.OnPropertyChanged("Name");
        }

        private void Export()
        {
            Data2D frame = this.Display.Image;
            SaveFileDialog dialog = new SaveFileDialog { Filter = "Text files (*.txt)|*.txt", FileName = Path.GetFileNameWithoutExtension(this.Name.Replace(':', '-')) + ".txt" };
            if (frame == null || dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                File.WriteAllLines(dialog.FileName, Enumerable.Range(0, frame.Height).Select(y =>
                    String.Join("\t", Enumerable.Range(0, frame.Width).Select(x => frame[x, y].ToString(CultureInfo.InvariantCulture)))));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                this.ErrorOccurred?.Invoke(this, new SpectralRadarBase.ErrorEventArgs("The data could not be exported.", e.Message));
            }
        }

        #endregion
    }
}
