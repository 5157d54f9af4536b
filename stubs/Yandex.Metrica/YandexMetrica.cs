// Stand-in for the Yandex.Metrica analytics client (an outside service, not served by any
// registry): it takes the event and sends nothing.
namespace Yandex.Metrica
{
    public static class YandexMetrica
    {
        /// <summary>
        ///     Принимает событие аналитики и никуда его не отправляет.
        /// </summary>
        public static void ReportEvent(string message, string json)
        {
        }
    }
}
