/*
 * Builds a tab of fixed mood tags, each shown with an image. The constructor walks the tag list in
 * order. For each tag it loads an image from the project resources and wraps the name and image in
 * a TagViewModel, so the collection keeps the list's order. TagViewModel raises a change
 * notification only for its image. Names, and the tab's IsActive and Name, are plain properties.
 */
using System;
using System.Collections.ObjectModel;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.UI.ViewModels.Abstract;
using SolraVio.Downloader.UI.Contexts;
using Resources = SolraVio.Downloader.UI.Properties.Resources;


namespace SolraVio.Downloader.UI.ViewModels
{
    public class TagsViewModel : UiSyncedViewModel, ITabViewModel
    {
        /// <summary>
        /// Each name doubles as a resource key once spaces become underscores, so adding a tag
        /// needs a matching image resource.
        /// </summary>
        private static readonly String[] TagNames = new[]
                                     {
                                         "angry", "autumn", "beautiful", "chillout",
                                         "christmas", "dreamy", "energetic",
                                         "epic", "happy", "night drive", "painting", "party", "psychedelic",
                                         "relax", "running", "sexy", "sleepy", "summer", "vintage", "workout" 
                                     };
        private IApplicationContext _applicationContext;

        public TagsViewModel(IApplicationContext context, String name)
            :base(context.GlobalContext.MainDispatcher)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            _applicationContext = context;

            Name = name;

            TagViewModels = new ObservableCollection<TagViewModel>();
            foreach (String tagName in TagNames)
            {
                // "night drive" is looked up as "night_drive"; the other names are used unchanged.
                Object imAsObject =
                    Resources.ResourceManager.GetObject(tagName.Replace(' ', '_'));

                IImage image = ImageTools.Instance.CreateImageFromNative(imAsObject);
                TagViewModel tagViewModel = new TagViewModel(_applicationContext, tagName, image);
                TagViewModels.Add(tagViewModel);
            }
        }

        public ObservableCollection<TagViewModel> TagViewModels { get; private set; }

        public bool IsActive { get; set; }

        public string Name { get; set; }
    }

    public class TagViewModel : UiSyncedViewModel
    {
        private IImage _image;

        public TagViewModel(IApplicationContext context, String name, IImage image)
            : base(context.GlobalContext.MainDispatcher)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            Name = name;
            Image = image;
        }


        /// <summary>
        /// No change notification is raised, so a binding will not see a name set after
        /// construction.
        /// </summary>
        public string Name
        {
            get; set;
        }

        public IImage Image
        {
            get
            {
                return _image;
                
            }
            set
            {
                if (_image==value)
                {
                    return;
                }

                _image = value;

                NotifyPropertyChanged("Image");
            }
        }
    }
}
