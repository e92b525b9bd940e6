namespace AionLauncher
{
    /// <summary>핑 측정 한 번의 결과. Ms가 음수면 응답 없음.</summary>
    public class PingSample
    {
        public int Ms = -1;
        public PingGrade Grade;
    }

    /// <summary>핑 측정기 자리. 지금 런처는 측정을 시작하지 않으니 멈출 것도 없다.</summary>
    public class PingMeter
    {
        public void Stop() { }
    }
}
