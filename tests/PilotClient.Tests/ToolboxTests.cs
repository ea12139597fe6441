/*
 * Tests the toolbox window. Opening it twice reuses one instance, and each calculator updates its
 * result text as soon as its input boxes change, with no button press. Type fills the boxes on the
 * UI thread and reads the result control in the same call.
 */
using static PilotClient.Tests.Private;

namespace PilotClient.Tests;

[Collection("ui")]
public class ToolboxTests
{
    private readonly UiHost _ui;

    public ToolboxTests(UiHost ui) => _ui = ui;

    [Fact]
    public void Toolbox_OneWindow_EachToolComputesFromWhatIsTyped()
    {
        _ui.Ui(() => _ui.Form.OpenToolbox());
        var box = _ui.Ui(() => Get<ToolboxForm>(_ui.Form, "_toolbox"));
        _ui.Ui(() => _ui.Form.OpenToolbox());
        Assert.Same(box, _ui.Ui(() => Get<ToolboxForm>(_ui.Form, "_toolbox")));

        string Type(string result, params (string Box, string Text)[] entries) => _ui.Ui(() =>
        {
            foreach (var (b, t) in entries) Get<TextBox>(box, b).Text = t;
            return Get<Control>(box, result).Text;
        });
        // 540 NM at 450 kt is 1.2 h, shown as 1:12. 1.2 × 2875 is 3,450 kg, and a 45-minute
        // reserve is 0.75 × 2875 ≈ 2,156. Adding 200 kg of taxi fuel gives 5,806.
        Assert.Equal("航段时间 1:12 · 航段油量 3,450 kg\r\n备份油量 2,156 kg · 轮挡油量 5,806 kg",
            Type("_fuelResult", ("_fuelDist", "540"), ("_fuelGs", "450"), ("_fuelBurn", "2875"), ("_fuelReserve", "45"), ("_fuelTaxi", "200")));
        Assert.Equal("请填写：地速（kt）", Type("_fuelResult", ("_fuelGs", "")));
        Assert.Equal("不是数字：地速（kt）", Type("_fuelResult", ("_fuelGs", "4x0")));
        Assert.Equal("下降 32,000 ft · 3° 航迹距离 100.5 NM\r\n所需下降率 1,486 fpm（地速 280 kt）",
            Type("_vsResult", ("_vsFrom", "35000"), ("_vsTo", "3000"), ("_vsGs", "280")));
        // Wind 60° off the runway at 20 kt: 20·cos60° = 10 kt headwind and 20·sin60° ≈ 17.3 kt
        // crosswind.
        Assert.Equal("顶风 10.0 kt · 侧风 17.3 kt（左侧来风）", Type("_windResult", ("_windRwy", "90"), ("_windDir", "30"), ("_windSpeed", "20")));
        _ui.Ui(() => Get<ComboBox>(box, "_convUnit").SelectedItem = "inHg→hPa");
        Assert.Equal("29.92 inHg = 1,013.21 hPa", Type("_convResult", ("_convValue", "29.92")));
        Assert.Equal("压力高度 1,777 ft · ISA 温度 11.5 °C\r\nISA 偏差 +18.5 °C · 密度高度 3,999 ft",
            Type("_daResult", ("_daElev", "1500"), ("_daQnh", "1003"), ("_daOat", "30")));
        Assert.StartsWith("122.800", Type("_freqList", ("_freqFilter", "unicom")));
        Assert.Equal("没有匹配的频率", Type("_freqList", ("_freqFilter", "zzz")));
        _ui.Ui(() => box.Close());
    }
}
