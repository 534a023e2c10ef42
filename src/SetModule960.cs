using System.Drawing;

namespace ReadOrbit3
{
    /// <summary>
    /// 1280 x 960 화면용 모듈 설정: SetModule768 (1024 x 768) 의 배치를 1.25 배로 키움
    /// </summary>
    public class SetModule960 : SetModule768
    {
        public SetModule960()
        {
            Scale(new SizeF(1.25F, 1.25F));
        }
    }
}
