/*
 * Shows installation progress for the Minecraft, Forge and OptiFine stages. SetStages reveals the
 * rows to show, SetInProgress spins one stage's ring, SetCompleted stops that ring and shows its
 * done label, and ResetStages hides everything again. Each method re-invokes itself on the
 * dialog's dispatcher when called from another thread, so installers can call it from background
 * work. LITELOADER is accepted but has no row of its own.
 */
using System;
using System.Windows;
using MahApps.Metro.Controls.Dialogs;

namespace MelvaTo.Views.Dialogs
{
    public partial class ModificationInstallationDialog : BaseMetroDialog
    {
        public enum Stage
        {
            MINECRAFT,
            FORGE,
            OPTIFINE,
            LITELOADER
        }

        public ModificationInstallationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only one ring spins at a time; passing LITELOADER turns all three off.
        /// </summary>
        public void SetInProgress(Stage stage)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks the caller until the UI thread has run the same call, which then
                // takes the direct path.
                Dispatcher.Invoke(() => SetInProgress(stage));
                return;
            }

            ProgressRingMinecraft.IsActive = stage == Stage.MINECRAFT;
            ProgressRingForge.IsActive = stage == Stage.FORGE;
            ProgressRingOptifine.IsActive = stage == Stage.OPTIFINE;
        }

        /// <summary>
        /// Each call changes only the given stage's row, so done labels from earlier stages stay
        /// visible; LITELOADER changes nothing.
        /// </summary>
        public void SetCompleted(Stage stage)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetCompleted(stage));
                return;
            }

            if (stage == Stage.MINECRAFT)
            {
                ProgressRingMinecraft.IsActive = false;
                LabelMinecraft.Visibility = Visibility.Visible;
            }

            if (stage == Stage.FORGE)
            {
                ProgressRingForge.IsActive = false;
                LabelForge.Visibility = Visibility.Visible;
            }

            if (stage == Stage.OPTIFINE)
            {
                ProgressRingOptifine.IsActive = false;
                LabelOptifine.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only makes rows visible; rows shown by earlier calls stay until ResetStages collapses
        /// them. A value outside the enum throws ArgumentOutOfRangeException.
        /// </summary>
        public void SetStages(params Stage[] stages)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetStages(stages));
                return;
            }
            foreach (var stage in stages)
            {
                switch (stage)
                {
                    case Stage.LITELOADER:
                        break;
                    case Stage.MINECRAFT:
                        GridMinecraft.Visibility = Visibility.Visible;
                        break;
                    case Stage.FORGE:
                        GridForge.Visibility = Visibility.Visible;
                        break;
                    case Stage.OPTIFINE:
                        GridOptifine.Visibility = Visibility.Visible;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }


        /// <summary>
        /// Returns to the state expected before SetStages: rings off, labels Hidden so they keep
        /// their layout space, and rows Collapsed.
        /// </summary>
        public void ResetStages()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ResetStages);
                return;
            }
            ProgressRingMinecraft.IsActive = false;
            ProgressRingForge.IsActive = false;
            ProgressRingOptifine.IsActive = false;
            LabelMinecraft.Visibility = Visibility.Hidden;
            LabelForge.Visibility = Visibility.Hidden;
            LabelOptifine.Visibility = Visibility.Hidden;
            GridMinecraft.Visibility = Visibility.Collapsed;
            GridForge.Visibility = Visibility.Collapsed;
            GridOptifine.Visibility = Visibility.Collapsed;
        }
    }
}
