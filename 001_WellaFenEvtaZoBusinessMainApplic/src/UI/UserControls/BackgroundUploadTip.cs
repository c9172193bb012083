/*
 * A WPF templated control that shows a banner tracking background uploads per account. After its
 * template is applied it creates BackgroundList, binds it to the list view and subscribes to the
 * message hub. Each successful-upload notification raises the matching entry's UploadedCount on
 * the dispatcher and removes the entry once it reaches TotalCount. Every collection change redraws
 * the banner: a non-empty list shows a count and the expand button, an empty one shows the finish
 * image and plays the disappear storyboard, whose completion collapses the control. The arrow
 * storyboards follow the list view's visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Collections.ObjectModel;
using System.Windows.Media.Animation;

using WellaFen.EvtaZo.Business.MainApplication.UI.Entity;
using WellaFen.EvtaZo.Business.MainApplication.UI;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// 4-1。后台上传提示栏
    /// </summary>
    internal class BackgroundUploadTip : Control
    {
        #region 下属控件名

        /// <summary>
        /// Names of the template parts fetched by GetTemplateChild in OnApplyTemplate; the control
        /// template must use exactly these element names.
        /// </summary>
        private const String TipBorderName = "XTipBorder";

        private const String UploadTextBlockName = "XUploadTextBlock";

        private const String UpDownButtonName = "XUpDownButton";

        private const String UpDownPathName = "XUpDownPath";

        private const String ListPopupName = "XListPopup";

        private const String UploadListViewName = "XUploadListView";

        private const String FinishImageName = "XFinishImage";

        #endregion

        #region 下属控件

        /// <summary>
        /// 整个提示框
        /// </summary>
        private Border _tipBorder;

        /// <summary>
        /// 上传多少张名片，上传完毕等此类提示语
        /// </summary>
        private TextBlock _uploadTextBlock;

        /// <summary>
        /// 上下按钮
        /// </summary>
        private Button _upDownButton;

        /// <summary>
        /// 上下按钮图文
        /// </summary>
        private Path _upDownPath;

        /// <summary>
        /// 用户列表菜单
        /// </summary>
        private ListView _uploadListView;

        /// <summary>
        /// 完成图片
        /// </summary>
        private Image _finishImage;

        #endregion

        #region Storyboard

        /// <summary>
        /// These storyboards are resources looked up on the tip border, not template parts, so they
        /// stay null when the border is missing.
        /// </summary>
        private Storyboard _rotateUpStoryboard;

        private Storyboard _rotateDownStoryboard;

        private Storyboard _tipDisappearStoryboard;

        #endregion

        /// <summary>
        /// OnApplyTemplate replaces this with a new empty collection each time it runs, so entries
        /// must be added after the template is applied.
        /// </summary>
        public ObservableCollection<BackgroundUploadEntity> BackgroundList { get; private set; }

        /// <summary>
        /// 停止监听消息
        /// </summary>
        public void CancelNotification()
        {
            // A new delegate still unsubscribes the existing handler, because delegates with the
            // same target and method compare equal.
            MessageHubSuite.CurrentSuite.NotificationArrived -= new Action<NotificationMessage>(CurrentSuite_NotificationArrived);
        }

        /// <summary>
        /// 应用模板后,监听相关事件
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Because the collection is new, the count used for the text below is zero, which
            // selects the plural resource format.
            this.BackgroundList = new ObservableCollection<BackgroundUploadEntity>();
            this.BackgroundList.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(BackgroundList_CollectionChanged);
            _tipBorder = this.GetTemplateChild(TipBorderName) as Border;
            if (_tipBorder != null)
            {
                _rotateUpStoryboard = _tipBorder.FindResource("XRotateUpStoryboard") as Storyboard;
                _rotateDownStoryboard = _tipBorder.FindResource("XRotateDownStoryboard") as Storyboard;
                _tipDisappearStoryboard = _tipBorder.FindResource("XTipDisappearStoryboard") as Storyboard;

                if (_tipDisappearStoryboard != null)
                {
                    _tipDisappearStoryboard.Completed += new EventHandler(_tipDisappearStoryboard_Completed);
                }
            }

            _uploadTextBlock = this.GetTemplateChild(UploadTextBlockName) as TextBlock;
            // The text block is used without a null check, so the template must contain it.
            _uploadTextBlock.Text = BackgroundList.Count == 1 ?
                String.Format(Assets.CultureRes.CultureResource.Upload_UserUploadingCount, BackgroundList.Count) : String.Format(Assets.CultureRes.CultureResource.Upload_UsersUploadingCount, BackgroundList.Count);
            
            _upDownButton = this.GetTemplateChild(UpDownButtonName) as Button;
            if (_upDownButton != null)
            {
                _upDownButton.Click += (sender, args) =>
                {
                    // Toggling reads IsVisible, which is also false while an ancestor is hidden;
                    // the resulting visibility change drives the arrow animation below.
                    _uploadListView.Visibility = _uploadListView.IsVisible ? Visibility.Collapsed : Visibility.Visible;
                };
            }

            _upDownPath = this.GetTemplateChild(UpDownPathName) as Path;
            _uploadListView = this.GetTemplateChild(UploadListViewName) as ListView;
            if (_uploadListView != null)
            {
                _uploadListView.ItemsSource = BackgroundList;
                _uploadListView.IsVisibleChanged += (sender, args) =>
                {
                    // NewValue is a boxed bool, so its string "True" means the list just became
                    // visible. The opposite storyboard is stopped first so the two rotations do
                    // not compete.
                    if (args.NewValue.ToString() == "True")
                    {
                        _rotateDownStoryboard.Stop();
                        _rotateUpStoryboard.Begin();
                    }
                    else
                    {
                        _rotateUpStoryboard.Stop();
                        _rotateDownStoryboard.Begin();
                    }
                };
            }
            _finishImage = this.GetTemplateChild(FinishImageName) as Image;
            // The template can be applied again; removing first keeps a single subscription.
            MessageHubSuite.CurrentSuite.NotificationArrived -= new Action<NotificationMessage>(CurrentSuite_NotificationArrived);
            MessageHubSuite.CurrentSuite.NotificationArrived += new Action<NotificationMessage>(CurrentSuite_NotificationArrived);
        }

        #region 响应通知

        /// <summary>
        /// 监听通知
        /// </summary>
        /// <param name="obj"></param>
        void CurrentSuite_NotificationArrived(NotificationMessage obj)
        {
            // All other notification types are ignored.
            if (obj.NotificationType == NotificationTypes.BackgroundUploadSuccessful)
            {
                // The update runs on the UI thread, since the collection is bound to the list view
                // and its change handler sets control properties.
                App.DispatcherInvoke(() =>
                {
                    try
                    {
                        MobileUser user = obj.Data as MobileUser;
                        if (user == null) return;

                        // Entries are matched by Account against the user's email; a notification
                        // for an account with no entry changes nothing.
                        BackgroundUploadEntity entity = BackgroundList.FirstOrDefault(e => e.Account == user.Email);
                        if (entity != null)
                        {
                            entity.UploadedCount++;
                            // For example, with TotalCount 3 the third notification makes
                            // UploadedCount 3 and the entry is removed.
                            if (entity.UploadedCount == entity.TotalCount)
                            {
                                // Removal raises CollectionChanged, which switches to the finished
                                // state when this was the last entry.
                                BackgroundList.Remove(entity);
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        // Errors are logged here instead of escaping the dispatcher callback.
                        Logger.WriteError("BackgroundUploadTip", String.Format("更新后台进度出错:{0}", exp));
                    }
                });
            }
        }

        /// <summary>
        /// 已上传完毕之后，提示消失的横幅的动画
        /// </summary>
        void _tipDisappearStoryboard_Completed(object sender, EventArgs e)
        {
            // Stopping the storyboard drops its animated values, so the banner does not keep its
            // faded state when it is shown again.
            _tipDisappearStoryboard.Stop();
            this.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 用户列表的集合改变，更新提示框架、用户列表和图文内容
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void BackgroundList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // An empty list, whether after the last removal or a clear, means every tracked upload
            // has finished.
            if (BackgroundList.Count == 0)
            {
                _upDownButton.Visibility = Visibility.Collapsed;
                _finishImage.Visibility = Visibility.Visible;
                _uploadListView.Visibility = Visibility.Collapsed;
                _uploadTextBlock.Text = Assets.CultureRes.CultureResource.Upload_UploadDone;
                // When this storyboard completes, its handler collapses the whole control.
                _tipDisappearStoryboard.Begin();
            }
            else
            {
                // The control may have been collapsed by an earlier disappear animation, so it is
                // made visible again for new uploads.
                this.Visibility = Visibility.Visible;
                _upDownButton.Visibility = Visibility.Visible;
                _finishImage.Visibility = Visibility.Collapsed;
                // One entry uses the singular resource, for example "1 user"; two or more use the
                // plural one.
                _uploadTextBlock.Text = BackgroundList.Count == 1 ?
                                        String.Format(Assets.CultureRes.CultureResource.Upload_UserUploadingCount, BackgroundList.Count) :
                                        String.Format(Assets.CultureRes.CultureResource.Upload_UsersUploadingCount, BackgroundList.Count);
                // Stopping the fade keeps the banner on screen when an upload is added while it is
                // disappearing.
                _tipDisappearStoryboard.Stop();
            } 
        } 

        #endregion
    }
}
