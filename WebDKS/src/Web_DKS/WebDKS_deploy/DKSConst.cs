namespace WebDKS
{
    /// <summary>
    /// Глобальные константы
    /// </summary>
    public class DKSConst
    {
        #region Константы для картинок
        /// <summary>
        /// Картинка новоей формы
        /// </summary>
        public const string IMG_NEW = "ks_images\\file_new.png";

        /// <summary>
        /// This is the disabled counterpart of IMG_NEW, following the _D suffix that IMG_SAVE_D
        /// documents as unavailable. Its extension is .gif, not .png, so the file name cannot be
        /// formed by adding _d to IMG_NEW.
        /// </summary>
        public const string IMG_NEW_D = "ks_images\\file_new_d.gif";

        /// <summary>
        /// Картинка создании новой формы на основе имеющейся
        /// </summary>
        public const string IMG_NEW_SUB = "ks_images\\file_new_sub.png";

        /// <summary>
        /// This is the disabled counterpart of IMG_NEW_SUB. It is also .gif while the enabled image
        /// is .png.
        /// </summary>
        public const string IMG_NEW_SUB_D = "ks_images\\file_new_sub_d.gif";

        /// <summary>
        /// Картинка редактирования формы
        /// </summary>
        public const string IMG_EDIT = "ks_images\\file_edit.png";
        /// <summary>
        /// This is the disabled counterpart of IMG_EDIT, again .gif against .png.
        /// </summary>
        public const string IMG_EDIT_D = "ks_images\\file_edit_d.gif";

        /// <summary>
        /// Картинка сохранения формы
        /// </summary>
        public const string IMG_SAVE = "ks_images\\save.png";

        /// <summary>
        /// Картинка сохранения формы (недоступно)
        /// </summary>
        public const string IMG_SAVE_D = "ks_images\\save_d.jpg";
        /// <summary>
        /// Картинка удаления формы
        /// </summary>
        public const string IMG_DEL = "ks_images\\file_del.png";

        /// <summary>
        /// This is the disabled counterpart of IMG_DEL, again .gif against .png.
        /// </summary>
        public const string IMG_DEL_D = "ks_images\\file_del_d.gif";
        /// <summary>
        /// Картинка печати формы
        /// </summary>
        public const string IMG_PRINT = "ks_images\\print.png";

        /// <summary>
        /// Картинка печать выгрузки
        /// </summary>
        public const string IMG_PRINT_REESTR = "ks_images\\printreestr.jpg";

        /// <summary>
        /// This is the disabled counterpart of IMG_PRINT_REESTR; here both images are .jpg.
        /// </summary>
        public const string IMG_PRINT_REESTR_D = "ks_images\\printreestr_d.jpg";

        /// <summary>
        /// Картинка печати формы (недоступно)
        /// </summary>
        public const string IMG_PRINT_D = "ks_images\\print_disabled.png";

        /// <summary>
        /// Картинка контроля формы по ссылке с отправкой ЭЦП (недоступно)
        /// </summary>
        public const string IMG_SENDSIGNED_D = "ks_images\\sendsigned_d.jpg";

        /// <summary>
        /// Картинка контроля формы по ссылке с отправкой ЭЦП
        /// </summary>
        public const string IMG_SENDSIGNED = "ks_images\\sendsigned.jpg";

        /// <summary>
        /// Картинка просмотра реестра ЭЦП (недоступно)
        /// </summary>
        public const string IMG_SIGNLIST_D = "ks_images\\signlist_d.gif";

        /// <summary>
        /// Картинка просмотра реестра ЭЦП
        /// </summary>
        public const string IMG_SIGNLIST = "ks_images\\signlist.gif";

        /// <summary>
        /// Картинка выгрузки формы
        /// </summary>
        public const string IMG_FILEDOWN = "ks_images\\filedown.jpg";

        /// <summary>
        /// Картинка выгрузки формы (недоступно)
        /// </summary>
        public const string IMG_FILEDOWN_D = "ks_images\\filedown_d.jpg";

        /// <summary>
        /// Картинка состояния исполнения формы по ссылке
        /// </summary>
        public const string IMG_ACC_STATE = "ks_images\\acc_state.jpg";

        /// <summary>
        /// Картинка подпись исп-ля
        /// </summary>
        public const string IMG_BO_EXEC = "ks_images\\bo_exec.jpg";

        /// <summary>
        /// Картинка инструментов
        /// </summary>
        public const string IMG_TOOLS = "ks_images\\tools.png";

        /// <summary>
        /// Картинка загрузить отчет
        /// </summary>
        public const string IMG_LOAD = "ks_images\\load.png";

        /// <summary>
        /// Картинка закрыть отчет
        /// </summary>
        public const string IMG_LOCK = "ks_images\\lock.png";

        /// <summary>
        /// Картинка кнопки фильтра
        /// </summary>
        public const string IMG_FILTER = "ks_images\\filter.jpg";

        /// <summary>
        /// Картинка кнопки дерева
        /// </summary>
        public const string IMG_TREE = "ks_images\\tree.jpg";

        /// <summary>
        /// Картинка кнопки обновления 
        /// </summary>
        public const string IMG_REFRESH = "ks_images\\reload.jpg";
        #endregion

        /// <summary>
        /// ИД пользователя в сессии и в куках
        /// </summary>
        public const string UID = "uid";

        /// <summary>
        /// USD пользователя в сессии и в куках
        /// </summary>
        public const string USD = "usd";

        /// <summary>
        /// Основная версия
        /// </summary>
        public const int WEB_VERSION_MAJOR = 3;
        /// <summary>
        /// Промежуточная версия
        /// </summary>
        public const int WEB_VERSION_MINOR = 3;
        /// <summary>
        /// Патч оригинального приложения WEB_DKS 
        /// </summary>
        public const int WEB_VERSION_PATCH = 7;

        /// <summary>
        /// Максимальное число символов в имени вкладки
        /// </summary>
        public const int MAX_CHARACTERS_TAB_NAME = 17;

        /// <summary>
        /// This is static rather than const because string.Format is not a compile-time constant.
        /// It is computed once at type initialisation, and with 3, 3 and 7 it gives "3.3.7". The
        /// three parts are const, so other assemblies that use them copy their values at build
        /// time, while this string is computed in this assembly.
        /// </summary>
        public static string WEB_VERSION = string.Format("{0}.{1}.{2}", WEB_VERSION_MAJOR, WEB_VERSION_MINOR, WEB_VERSION_PATCH);

        //  имя куки, где хранятся данные о сессии
        public static string COOKIE_NAME = "dks";

        /// <summary>
        /// Twelve values are repeated eight times, 96 entries in all, so entry i equals entry i %
        /// 12. Index 13 gives the same value as index 1, and an index of 96 or more throws.
        /// readonly fixes only the array reference; its elements can still be changed.
        /// </summary>
        public static readonly int[] HTML_COLORS = {
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA,
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA,
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA,
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA,
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA,
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA,
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA,
        0x15428B, 0x99BBE8, 0xA9A9A9, 0xCD5C5C, 0xAFEEEE, 0xFFA500, 0x228B22, 0x808000, 0x191970, 0x800080, 0x9370DB, 0x20D2AA};
    }
}
