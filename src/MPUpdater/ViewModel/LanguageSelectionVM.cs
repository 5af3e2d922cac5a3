/*
 * Backs the language selection screen. The constructor builds one item view model per language
 * returned by the configuration. Each item exposes the language's intro text, a lazily converted
 * icon and a command that reports the language's culture code. Choices and the exit command go to
 * the events sink that Run stores, so Run must be called before either command is used.
 */
using MPUpdater.Core.Service.API;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using MPUpdater.Properties;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

namespace MPUpdater.ViewModel
{
    class LanguageSelectionVM : ViewModelBase
    {
        #region Nested model classes

        /// <summary>
        /// Wraps one configured language for binding. It reaches back to the owner's events field
        /// when selected.
        /// </summary>
        public class SupportedLanguageVM : ViewModelBase
        {
            private ISupportedUILanguage lang;
            LanguageSelectionVM owner;
            private RelayCommand cmdSelected;
            

            private System.Windows.Media.Imaging.BitmapImage iconRes; 

            public SupportedLanguageVM(LanguageSelectionVM owner, ISupportedUILanguage lang)
            {
                this.owner = owner;
                this.lang = lang;

                cmdSelected = CreateCommand(() => OnSelected());
            }
            public ICommand CmdSelected { get { return cmdSelected; } }



            private void OnSelected()
            {
                // Reports only the culture code. The events sink set by the owner's Run decides
                // what selecting a language does.
                owner.events.SelectedLanguage(lang.CultureCode);
            }


            #region Properties

            public string Caption
            {
                get
                {
                    return lang.IntroText;
                }
            }


            public System.Windows.Media.Imaging.BitmapImage IconRes
            {
                get
                {
                    // The icon is converted once on first read and cached for later reads.
                    if(iconRes == null)
                    {
                        var resourceManager = new System.Resources.ResourceManager(typeof(MPUpdater.Properties.Resources));
                        // The resource must exist and be a System.Drawing.Bitmap. Otherwise bitmap
                        // is null and Save throws.
                        var bitmap = resourceManager.GetObject(lang.IconResource) as System.Drawing.Bitmap;
                        // The WinForms bitmap is saved as BMP into memory so the WPF BitmapImage
                        // can decode it from a stream.
                        var stream = new System.IO.MemoryStream();
                        bitmap.Save(stream, ImageFormat.Bmp);
                        // Rewinds the stream after writing, so decoding starts at the first byte
                        // rather than at the end.
                        stream.Position = 0;
                                           
                        iconRes = new System.Windows.Media.Imaging.BitmapImage();

                        iconRes.BeginInit();
                        iconRes.StreamSource = stream;
                        iconRes.EndInit();
                    }
                    return iconRes;
                }

            }



            #endregion

        }

        #endregion


        #region Data members

        private IConfiguration configuration;
        private ObservableCollection<SupportedLanguageVM> languages;
        private RelayCommand cmdExit;
        private ILanguageSelectionEvents events;

        #endregion

        /// <summary>
        /// c-tor
        /// </summary>
        public LanguageSelectionVM(IConfiguration configuration)
        {
            this.configuration = configuration;
            // The ObservableCollection constructor enumerates the Select once, so each language
            // gets exactly one item view model. The list is fixed at construction.
            languages = new ObservableCollection<SupportedLanguageVM>(this.configuration.GetSupportedLanguages().
                Select(l => new SupportedLanguageVM(this, l)));
            cmdExit = CreateCommand(() => OnExit());
        }


        /// <summary>
        /// Run VM
        /// </summary>
        /// <param name="events"></param>
        internal void Run(ILanguageSelectionEvents events)
        {
            this.events = events;
        }

        #region Properties

        /// <summary>
        /// Exposed as IList, but the instance is the ObservableCollection built in the constructor.
        /// </summary>
        public IList<SupportedLanguageVM> Languages { get { return languages; } }


        public ICommand CmdExit { get { return cmdExit; } }


        #endregion


        private void OnExit()
        {
            events.ExitApplication();
        }

    }
}
