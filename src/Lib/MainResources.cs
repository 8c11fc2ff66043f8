/*
 * Holds one shared StringResources object and one ImageResources object as static fields, which
 * are created when the class is first used; the private constructor prevents instances from being
 * created.
 */
namespace VelroVel.WRC.Lib
{
    /// <summary>
    /// 리소스 클래스
    /// </summary>
    public class MainResources
    {
        #region Constructor

        /// <summary>
        /// MainResources의 인스턴스를 초기화합니다.
        /// </summary>
        private MainResources()
        {
        }

        #endregion Constructor

        #region Variables

        internal static StringResources Strings = new StringResources();
        internal static ImageResources Images = new ImageResources();

        #endregion Variables
    }
}
