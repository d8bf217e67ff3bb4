/*
 * Shows one image full-screen in a zoomable view, with Back, Delete and Retake buttons placed over
 * it in a relative layout. Retake hands this page to the parent image control. RefreshImageSource
 * swaps the displayed picture on the main thread. Delete asks for confirmation, then raises
 * OnDelete with the page's index and pops the page.
 */
namespace IxveTix
{
    using System;
    using Controls;
    using Microsoft.Maui.Controls;
    using DaldaDex.Localization;
    using Microsoft.Maui.Controls.Compatibility;
    using Microsoft.Maui.Storage;

    public class FullImagePage : ContentPage
    {
        /// <summary>
        /// Position passed to OnDelete subscribers so they know which image was deleted.
        /// </summary>
        private int index;
        public event EventHandler<int> OnDelete;

        private DCImage _parent;
        private ZoomableImage zimage;

        public FullImagePage(ImageItem source, int index, bool IsReadonly, DCImage parent)
        {
            PageHelper.SetupAreaPage(this);
            this._parent = parent;
            this.index = index;
            RelativeLayout rl = new RelativeLayout();
            Content = rl;

            Button back = new Button();
            back.HorizontalOptions = LayoutOptions.Start;
            back.Text = "Back";
            back.Clicked += Back_Clicked;

            Button delete = new Button();
            delete.WidthRequest = 130;
            delete.Text = StringResource.delete;
            delete.Clicked += Delete_Clicked;

            Button retakeImg = new Button();
            retakeImg.Text = "Retake";
            retakeImg.Clicked += RetakeImg_Clicked;

            // Read-only mode hides Delete and Retake, leaving only Back usable.
            if (IsReadonly)
            {
                delete.IsVisible = false;
                retakeImg.IsVisible = false;
            }

            this.zimage = new ZoomableImage(this);
            DependencyService.Get<IFileSaveLoad>().SetImageSource(zimage, source);



            // The image fills the whole layout and is added first, so the buttons added after it
            // are drawn on top of it.
            rl.Children.Add(zimage,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((p) => { return p.Width; }),
                Constraint.RelativeToParent((p) => { return p.Height; }));

            rl.Children.Add(back,
                Constraint.Constant(0),
                Constraint.Constant(0));

            // parent width - child width
            rl.Children.Add(delete,
                Constraint.RelativeToParent((p) => { return p.Width - delete.WidthRequest; }));

            // Retake is placed at one third of the parent width, for example x = 120 on a 360-wide
            // page.
            rl.Children.Add(retakeImg,
                Constraint.RelativeToParent((p) => { return p.Width / 3; }));
        }

        private void RetakeImg_Clicked(object sender, EventArgs e)
        {
            // Retaking is handled by the parent control, which receives this page as its first
            // argument.
            _parent.AddImage(this, true);
        }

        public void RefreshImageSource(ImageItem source)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IFileSaveLoad>().SetImageSource(zimage, source);
                // Forces the layout to be recomputed after the image source changes.
                ForceLayout();
            });
        }

        private void Delete_Clicked(object sender, EventArgs e)
        {
            // The confirmation result is read in a continuation that may not run on the UI thread,
            // so raising the event and popping are marshalled back with BeginInvokeOnMainThread.
            DisplayAlert(StringResource.appTitle, StringResource.dcDeleteImageConfirm, StringResource.ok, StringResource.cancel).ContinueWith((t) =>
            {
                if (t.Result == true)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        OnDelete(this, index);

                        // Pops the page once the delete has been reported, just as Back does.
                        OnBack(this, 0);
                    });
                }
            });
        }

        private void Back_Clicked(object sender, EventArgs e)
        {
            OnDelete -= OnBack;
            this.Navigation.PopAsync();
        }

        private void OnBack(object sender, int e)
        {
            this.Navigation.PopAsync();
        }
    }
}
