using System;

namespace ValteTor.Common.Browser
{
    /// <summary>
    /// Подготовленное входное состояние браузерного кадра.
    /// </summary>
    public sealed record BrowserInput
    {
        /// <summary>
        /// Получает сколько времени прошло с прошлого кадра в секундах.
        /// </summary>
        public float DeltaSeconds { get; init; } = 1f / 60f;

        /// <summary>
        /// Получает вперёд или назад файнальная скорость движения по -1..1.
        /// </summary>
        public float MoveF { get; init; }

        /// <summary>
        /// Получает влево или вправо файнальная скорость движения по -1..1.
        /// </summary>
        public float MoveS { get; init; }

        /// <summary>
        /// Получает изменение вращения головы по горизонтали.
        /// </summary>
        public float LookYaw { get; init; }

        /// <summary>
        /// Получает изменение вращения головы по вертикали.
        /// </summary>
        public float LookPitch { get; init; }

        /// <summary>
        /// Получает файнальный газ транспорта.
        /// </summary>
        public float Throttle { get; init; }

        /// <summary>
        /// Получает пытается ли игрок сделать прыжок этим вводом.
        /// </summary>
        public bool Jump { get; init; }

        /// <summary>
        /// Получает попытку присесть.
        /// </summary>
        public bool Crouch { get; init; }

        /// <summary>
        /// Получает готовность бежать.
        /// </summary>
        public bool Sprint { get; init; }

        /// <summary>
        /// Получает запрос переключения полёта в креативе.
        /// </summary>
        public bool ToggleFly { get; init; }

        /// <summary>
        /// Получает урон по блоку перед игроком.
        /// </summary>
        public bool Break { get; init; }

        /// <summary>
        /// Получает установку блока перед игроком.
        /// </summary>
        public bool Place { get; init; }

        /// <summary>
        /// Получает перенос блока перед игроком в быстрый слот.
        /// </summary>
        public bool Pick { get; init; }

        /// <summary>
        /// Получает отмену последнего редактирования строительства.
        /// </summary>
        public bool Undo { get; init; }

        /// <summary>
        /// Получает посадка игрока в транспорт перед игроком.
        /// </summary>
        public bool Mount { get; init; }

        /// <summary>
        /// Получает номер выбранного быстрого слота.
        /// </summary>
        public int HotbarIndex { get; init; } = -1;

        /// <summary>
        /// Получает шаг прокрутки колёса над предметами в рюкзаке.
        /// </summary>
        public int Scroll { get; init; }

        /// <summary>
        /// Получает следующий номер группы в каталоге строительства.
        /// </summary>
        public int CategoryScroll { get; init; }

        /// <summary>
        /// Получает следующий номер цвета экрана строительства.
        /// </summary>
        public int ColourScroll { get; init; }

        /// <summary>
        /// Получает переключение паузы и текущего экрана.
        /// </summary>
        public bool Paused { get; init; }

        /// <summary>
        /// Получает закрытие экрана кнопкой Назад.
        /// </summary>
        public bool CloseMenu { get; init; }

        /// <summary>
        /// Получает действие с выбранной ячейкой рюкзака.
        /// </summary>
        public BrowserStorageAction StorageAction { get; init; }

        /// <summary>
        /// Получает номер предмета под курсором рюкзака.
        /// </summary>
        public int ItemId { get; init; } = -1;

        /// <summary>
        /// Получает накопленные нажатия UI-кнопок для переданного срез кадра.
        /// </summary>
        public BrowserAction[] Actions { get; init; } = Array.Empty<BrowserAction>();

        /// <summary>
        /// Получает попытку крафта выбранного рецепта.
        /// </summary>
        public bool Craft { get; init; }

        /// <summary>
        /// Получает попытка приручения животного перед игроком.
        /// </summary>
        public bool Tame { get; init; }

        /// <summary>
        /// Получает попытка выпустить приручённого зверишка.
        /// </summary>
        public bool Untame { get; init; }

        /// <summary>
        /// Получает попытка позвать приручённых зверишек.
        /// </summary>
        public bool Whistle { get; init; }

        /// <summary>
        /// Получает отгон дружелюбных зверей перед игроком.
        /// </summary>
        public bool ShooFriends { get; init; }

        /// <summary>
        /// Получает бросок снежка прямо перед игроком.
        /// </summary>
        public bool Snowball { get; init; }

        /// <summary>
        /// Получает праздничное действие игрока.
        /// </summary>
        public bool Party { get; init; }

        /// <summary>
        /// Получает переключение спокойной рыбалки перед берегом.
        /// </summary>
        public bool Fish { get; init; }

        /// <summary>
        /// Получает попытка тихого отдыха у кровати рядом.
        /// </summary>
        public bool Sleep { get; init; }

        /// <summary>
        /// Получает попытка пойти домой от точки возрождения.
        /// </summary>
        public bool WarpHome { get; init; }

        /// <summary>
        /// Получает переключение вида камеры.
        /// </summary>
        public bool CameraView { get; init; }

        /// <summary>
        /// Получает окраска выбранным цветом рюкзака блока перед игроком.
        /// </summary>
        public bool Paint { get; init; }

        /// <summary>
        /// Получает запомненный поворот будущей постройки.
        /// </summary>
        public bool RotateBuild { get; init; }

        /// <summary>
        /// Получает выбранное движение фигурки.
        /// </summary>
        public int FigureAction { get; init; } = -1;

        /// <summary>
        /// Получает номер соседнего мира, выбранного в списке ракетного наведения.
        /// </summary>
        public int RocketDestinationSelect { get; init; } = -1;

        /// <summary>
        /// Получает подтверждение запуска ракеты в выбранный уже указанный мир.
        /// </summary>
        public bool RocketTravelConfirm { get; init; }

        /// <summary>
        /// Получает ввод строительства города.
        /// </summary>
        public BrowserCityInput City { get; init; }
    }
}
