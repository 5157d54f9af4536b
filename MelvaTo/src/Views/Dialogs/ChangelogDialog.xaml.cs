/*
 * Shows a dialog listing launcher changelogs from a hard-coded list kept newest first. The
 * constructor checks whether the running assembly version has its own entry; if not, it places a
 * generic entry for that version at the top, so the running version always has an entry. The close
 * button only hides the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using MahApps.Metro.Controls.Dialogs;
using MelvaTo.Models;

namespace MelvaTo.Views.Dialogs
{
    /// <summary>
    ///     Логика взаимодействия для ChangelogDialog.xaml
    /// </summary>
    public partial class ChangelogDialog
    {
        public ChangelogDialog()
        {
            var notProcessedChangelogs = GetChangelogs();

            Changelogs = new List<ChangelogModel>();

            // Versions are compared by component values. A build numbered 19.8.14.3300 finds its
            // entry and gets no generic one, while any other version gets one placed ahead of the
            // listed entries.
            if (notProcessedChangelogs.All(changelog => changelog.Version != Assembly.GetExecutingAssembly().GetName().Version))
            {
                Changelogs.Add(new ChangelogModel
                {
                    Version = Assembly.GetExecutingAssembly().GetName().Version,
                    Description =
                        "В данном выпуске содержатся незначительные исправления и улучшения работы лаунчера."
                });
            }

            // Added after the generic entry, so that entry, when present, stays at index 0.
            Changelogs.AddRange(notProcessedChangelogs);
            // Changelogs is filled before InitializeComponent, so bindings find it complete.
            InitializeComponent();
        }

        public List<ChangelogModel> Changelogs { get; set; }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Hides without awaiting; no other state is touched.
            DialogManager.HideMetroDialogAsync(App.MainWindow, this);
        }
        
        /// <summary>
        ///     Gets a <see cref="List{T}"/> of <see cref="ChangelogModel"/> that represent the launcher changelogs ordered by their versions from newest to oldest.
        /// </summary>
        public static List<ChangelogModel> GetChangelogs()
        {
            // Entries are added newest first, so a new release belongs at the top of this list.
            var changelogs = new List<ChangelogModel>();

            changelogs.Add(new ChangelogModel
            {
                Version = new System.Version("19.8.14.3300"),
                Description =
                    "Мы обнаружили (чудом) и (скорее всего) исправили вылеты учётных записей. Да-да, теперь авторизация не должна слетать каждые случайные промежутки времени.\nКроме того, мы добавили очень крутой диалог выбора версии Java. В будущем там появится несколько ревизий среды Java для наилучшей совместимости со старыми версиями игры.",
                Additions = new[]
                {
                    "Добавлен диалог выбора рабочей среды Java.",
                }.ToList(),
                Changes = new[]
                {
                    "Дизайн кнопок в диалогах подогнан под единый стиль.",
                    "Уточнены описания к ошибкам, которые возникают при отсутствии исполняемого файла и при запрещённом доступе.",
                }.ToList(),
                Fixes = new[]
                {
                    "Исправлен вылет лаунчера при запуске игры без интернета.",
                    "Исправлена логика работы учётных записей с аутентификацией.",
                    "Оптимизирована работа учётных записей с аутентификацией.",
                }.ToList(),
            });
            
            // This entry assigns no Changes list, so ChangelogModel's default for that property
            // stands.
            changelogs.Add(new ChangelogModel
            {
                Version = new System.Version("19.6.23.3043"),
                Description =
                    "В данном обновлении мы наконец-то добавили патчноуты прямо в лаунчер, чтобы вам не приходилось каждый раз их искать! Круто, вау!",
                Additions = new[]
                {
                    "Добавлены списки изменений. Эти списки можно открыть вручную во вкладке \"О лаунчере\".",
                }.ToList(),
                Fixes = new[]
                {
                    "Исправлен запуск лаунчера на некоторых системах при использовании устаревшего типа файлов конфигурации.",
                }.ToList(),
            });

            return changelogs;
        }
    }
}
