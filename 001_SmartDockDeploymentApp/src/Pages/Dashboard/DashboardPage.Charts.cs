using SmartDockDeploymentApp.ViewModels.Device;
using CommunityToolkit.Maui.Views;
using SkiaSharp.Views.Maui;
using SkiaSharp;

namespace SmartDockDeploymentApp.Pages.Dashboard;

public partial class DashboardPage : ContentPage
{
    /// <summary>
    /// Draws vertical stacked bars of Values_USBClass: one bar per row, one segment per column,
    /// with five gridlines labelled in whole-number steps.
    /// </summary>
    private void OnCanvasViewPaintSurface_USBClass(object sender, SKPaintSurfaceEventArgs e)
    {
        try
        {
            if (e?.Surface == null) return;

            var viewModel = BindingContext as DevicesViewModel;
            if (viewModel == null) return;
            if (viewModel.Values_USBClass == null) return;
            if (viewModel.CategoryLabels_USBClass == null) return;

            var canvas = e.Surface.Canvas;
            // Clearing happens only after the view-model checks, so returning early above leaves
            // the surface unpainted for this frame.
            canvas.Clear(SKColors.White);

            float width = e.Info.Width;
            float height = e.Info.Height;

            if (width <= 0 || height <= 0) return;

            float[,] results = viewModel.Values_USBClass;
            string[] LabelName = viewModel.CategoryLabels_USBClass;
            SKColor[] Colors = Colors_Dashboard_USBType;

            int rowCount = results.GetLength(0);
            int colCount = results.GetLength(1);

            if (rowCount == 0 || colCount == 0) return;

            // 计算柱状图参数 - 增加左侧间距
            var leftmargin = width * 0.05f;  // 左侧预留5%空间
            var Realwidth = width - leftmargin * 2;

            if (Realwidth <= 0) return;

            // Each row gets a slot two bar widths wide, and the bar sits half a width into it. For
            // example, width 400 gives a margin of 20, Realwidth 360, and with 4 rows barWidth 45,
            // so bar 0 starts at 20 + 0.5 × 45 = 42.5.
            float barWidth = Realwidth / (rowCount * 2);
            float maxBarAreaBottom = 15;
            float labelAreaHeight = height * 0.15f; // 增加底部文字区域高度
            float maxBarAreaHeight = height - maxBarAreaBottom - labelAreaHeight;

            if (maxBarAreaHeight <= 0) return;

            // 计算最大总和
            float maxValue = 0;
            for (int i = 0; i < rowCount; i++)
            {
                float sum = 0;
                for (int j = 0; j < colCount; j++)
                {
                    sum += results[i, j];
                }
                if (sum > maxValue) maxValue = sum;
            }

            if (maxValue <= 0) return;

            // 生成5个间距相等的标签
            int labelCount = 5;

            // Rounding each step up to a whole number makes the axis top (step times 5) at least
            // maxValue, so the tallest bar fits under the top gridline. For example, maxValue 23
            // gives a step of 5, an axis of 25, and a 23-unit bar fills 23/25 of the bar area.
            float maxLabelDivision = (float)Math.Ceiling(maxValue / labelCount);
            if (maxLabelDivision <= 0) return;

            float labelSpacing = maxBarAreaHeight / labelCount; // 均分高度

            // 绘制均分线和标签
            using (var gridPaint = new SKPaint())
            {
                gridPaint.Color = SKColors.LightGray;
                gridPaint.StrokeWidth = 1;
                gridPaint.IsAntialias = true;

                using (var labelPaint = new SKPaint())
                {
                    labelPaint.Color = SKColors.Gray;
                    labelPaint.TextSize = 9;
                    labelPaint.IsAntialias = true;
                    labelPaint.TextAlign = SKTextAlign.Right;

                    float labelX = 15; // 标签X位置（靠左）

                    // 绘制均分线和标签
                    for (int i = 0; i <= labelCount; i++)
                    {
                        float y = maxBarAreaBottom + maxBarAreaHeight - i * labelSpacing;

                        // 绘制水平均分线
                        canvas.DrawLine(labelX + 5, y, width, y, gridPaint);

                        string currentLabel = (i * maxLabelDivision).ToString();

                        // 值为0时不显示标签
                        string displayLabel = currentLabel;
                        // Only the baseline label formats as "0", so the zero tick is left blank.
                        if (currentLabel == "0") displayLabel = "";

                        // 绘制标签
                        canvas.DrawText(
                            displayLabel,
                            labelX,
                            y + labelPaint.TextSize / 2,
                            labelPaint
                        );
                    }
                }
            }

            // 绘制柱状图
            for (int i = 0; i < rowCount; i++)
            {
                // 计算当前柱的总高度
                float totalHeight = 0;
                for (int j = 0; j < colCount; j++)
                {
                    // This uses the same scale as each segment below, so the segments add up to
                    // totalHeight exactly and the stack ends on the baseline.
                    totalHeight += (results[i, j] / (maxLabelDivision * labelCount)) * maxBarAreaHeight;
                }

                float barLeft = leftmargin + (i * 2 + 0.5f) * barWidth;
                float barBottom = maxBarAreaBottom + maxBarAreaHeight;
                float barTop = barBottom - totalHeight;

                // 绘制堆叠柱 - 从顶部开始绘制
                float yPos = barTop;
                for (int j = 0; j < colCount; j++)
                {
                    float segmentHeight = (results[i, j] / (maxLabelDivision * labelCount)) * maxBarAreaHeight;

                    using (var paint = new SKPaint())
                    {
                        paint.Style = SKPaintStyle.Fill;
                        // Colours repeat when there are more columns than entries. An empty colour
                        // array throws here and ends the paint.
                        paint.Color = Colors[j % Colors.Length];
                        paint.IsAntialias = true;

                        // 绘制堆叠矩形段
                        canvas.DrawRect(
                            barLeft,
                            yPos,
                            barWidth,
                            segmentHeight,
                            paint
                        );
                    }

                    yPos += segmentHeight; // 移动到下一段的位置
                }

                // 绘制横轴标签
                using (var textPaint = new SKPaint())
                {
                    textPaint.Color = SKColors.Black;
                    textPaint.TextSize = 10;
                    textPaint.IsAntialias = true;
                    textPaint.TextAlign = SKTextAlign.Center; // 设置文字居中

                    // LabelName needs at least rowCount entries. A shorter array throws here, the
                    // catch below ends the whole paint, and the later bars and the axis line are
                    // never drawn.
                    string labelText = LabelName[i];

                    // 跳过空标签
                    if (string.IsNullOrEmpty(labelText)) continue;

                    float labelCenterX = barLeft + barWidth / 2; // 标签中心位置（在柱状图中心）
                    float labelStartY = maxBarAreaBottom + maxBarAreaHeight + 12; // 标签起始位置

                    // 定义多行文本显示参数
                    float maxLabelWidth = barWidth + 17; // 标签区域宽度为柱宽加17
                    var lines = new List<string>();

                    // 智能分行处理 - 考虑单词边界
                    string[] words = labelText.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string currentLine = "";
                    foreach (string word in words)
                    {
                        string testLine = string.IsNullOrEmpty(currentLine) ? word : $"{currentLine} {word}";
                        float testWidth = textPaint.MeasureText(testLine);

                        if (testWidth <= maxLabelWidth)
                        {
                            currentLine = testLine;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(currentLine))
                            {
                                lines.Add(currentLine);
                            }
                            currentLine = word;
                        }
                    }

                    if (!string.IsNullOrEmpty(currentLine))
                    {
                        lines.Add(currentLine);
                    }

                    // 绘制多行文本
                    for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                    {
                        canvas.DrawText(
                            lines[lineIndex],
                            labelCenterX,
                            labelStartY + (lineIndex * 14),
                            textPaint
                        );
                    }
                }
            }

            // 绘制横轴（底部线）
            using (var linePaint = new SKPaint())
            {
                linePaint.Color = SKColors.Black;
                linePaint.StrokeWidth = 2;
                linePaint.IsAntialias = true;

                canvas.DrawLine(
                    0,
                    maxBarAreaBottom + maxBarAreaHeight,
                    width,
                    maxBarAreaBottom + maxBarAreaHeight,
                    linePaint
                );
            }
        }
        catch
        {
            // 忽略所有异常，确保程序继续运行
        }
    }

    /// <summary>
    /// Draws the same vertical stacked layout for Values_USBVendor, with zero segments skipped and
    /// a smaller label font.
    /// </summary>
    private void OnCanvasViewPaintSurface_USBVendor(object sender, SKPaintSurfaceEventArgs e)
    {
        try
        {
            if (e?.Surface == null) return;

            var canvas = e.Surface.Canvas;
            // Clearing before the view-model checks means a missing model still leaves a blank
            // white chart.
            canvas.Clear(SKColors.White);

            float width = e.Info.Width;
            float height = e.Info.Height;

            if (width <= 0 || height <= 0) return;

            var viewModel = BindingContext as DevicesViewModel;
            if (viewModel == null) return;
            if (viewModel.Values_USBVendor == null) return;
            if (viewModel.CategoryLabels_USBVendor == null) return;

            float[,] results = viewModel.Values_USBVendor;
            string[] LabelName = viewModel.CategoryLabels_USBVendor;
            SKColor[] Colors = Colors_Dashboard_USBType;

            int rowCount = results.GetLength(0);
            int colCount = results.GetLength(1);

            if (rowCount == 0 || colCount == 0) return;

            // 计算柱状图参数 - 增加左侧间距
            var leftmargin = width * 0.05f;  // 左侧预留5%空间
            var Realwidth = width - leftmargin * 2;

            if (Realwidth <= 0) return;

            float barWidth = Realwidth / (rowCount * 2);
            float maxBarAreaBottom = 15;
            float labelAreaHeight = height * 0.15f; // 增加底部文字区域高度
            float maxBarAreaHeight = height - maxBarAreaBottom - labelAreaHeight;

            if (maxBarAreaHeight <= 0) return;

            // 计算最大总和
            float maxValue = 0;
            for (int i = 0; i < rowCount; i++)
            {
                float sum = 0;
                for (int j = 0; j < colCount; j++)
                {
                    sum += results[i, j];
                }
                if (sum > maxValue) maxValue = sum;
            }

            if (maxValue <= 0) return;

            // 生成5个间距相等的标签
            int labelCount = 5;

            float maxLabelDivision = (float)Math.Ceiling(maxValue / labelCount);
            if (maxLabelDivision <= 0) return;

            float labelSpacing = maxBarAreaHeight / labelCount; // 均分高度

            // 绘制均分线和标签
            using (var gridPaint = new SKPaint())
            {
                gridPaint.Color = SKColors.LightGray;
                gridPaint.StrokeWidth = 1;
                gridPaint.IsAntialias = true;

                using (var labelPaint = new SKPaint())
                {
                    labelPaint.Color = SKColors.Gray;
                    labelPaint.TextSize = 9;
                    labelPaint.IsAntialias = true;
                    labelPaint.TextAlign = SKTextAlign.Right;

                    float labelX = 15; // 标签X位置（靠左）

                    // 绘制均分线和标签
                    for (int i = 0; i <= labelCount; i++)
                    {
                        float y = maxBarAreaBottom + maxBarAreaHeight - i * labelSpacing;

                        // 绘制水平均分线
                        canvas.DrawLine(labelX + 5, y, width, y, gridPaint);

                        string currentLabel = (i * maxLabelDivision).ToString();

                        // 值为0时不显示标签
                        string displayLabel = currentLabel;
                        if (currentLabel == "0") displayLabel = "";

                        // 绘制标签
                        canvas.DrawText(
                            displayLabel,
                            labelX,
                            y + labelPaint.TextSize / 2,
                            labelPaint
                        );
                    }
                }
            }

            // 绘制柱状图
            for (int i = 0; i < rowCount; i++)
            {
                // 计算当前柱的总高度
                float totalHeight = 0;
                for (int j = 0; j < colCount; j++)
                {
                    totalHeight += (results[i, j] / (maxLabelDivision * labelCount)) * maxBarAreaHeight;
                }

                float barLeft = leftmargin + (i * 2 + 0.5f) * barWidth;
                float barBottom = maxBarAreaBottom + maxBarAreaHeight;
                float barTop = barBottom - totalHeight;

                // 绘制堆叠柱 - 从顶部开始绘制
                float yPos = barTop;
                for (int j = 0; j < colCount; j++)
                {
                    float segmentHeight = (results[i, j] / (maxLabelDivision * labelCount)) * maxBarAreaHeight;

                    // Only positive segments are drawn and advance yPos. This differs from the
                    // class chart, which draws every segment.
                    if (segmentHeight > 0)
                    {
                        using (var paint = new SKPaint())
                        {
                            paint.Style = SKPaintStyle.Fill;
                            paint.Color = Colors[j % Colors.Length];
                            paint.IsAntialias = true;

                            // 绘制堆叠矩形段
                            canvas.DrawRect(
                                barLeft,
                                yPos,
                                barWidth,
                                segmentHeight,
                                paint
                            );
                        }


                        yPos += segmentHeight; // 移动到下一段的位置
                    }

                }

                // 绘制横轴标签
                using (var textPaint = new SKPaint())
                {
                    textPaint.Color = SKColors.Black;
                    textPaint.TextSize = 9;
                    textPaint.IsAntialias = true;
                    textPaint.TextAlign = SKTextAlign.Center; // 设置文字居中

                    string labelText = LabelName[i];


                    // 跳过空标签
                    if (string.IsNullOrEmpty(labelText)) continue;

                    float labelCenterX = barLeft + barWidth / 2; // 标签中心位置（在柱状图中心）
                    float labelStartY = maxBarAreaBottom + maxBarAreaHeight + 12; // 标签起始位置

                    // 定义多行文本显示参数
                    float maxLabelWidth = barWidth + 17; // 标签区域宽度为柱宽加17
                    var lines = new List<string>();

                    // 智能分行处理 - 考虑单词边界
                    string[] words = labelText.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string currentLine = "";
                    foreach (string word in words)
                    {
                        string testLine = string.IsNullOrEmpty(currentLine) ? word : $"{currentLine} {word}";
                        float testWidth = textPaint.MeasureText(testLine);

                        if (testWidth <= maxLabelWidth)
                        {
                            currentLine = testLine;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(currentLine))
                            {
                                lines.Add(currentLine);
                            }
                            currentLine = word;
                        }
                    }

                    if (!string.IsNullOrEmpty(currentLine))
                    {
                        lines.Add(currentLine);
                    }

                    // 绘制多行文本
                    for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                    {
                        canvas.DrawText(
                            lines[lineIndex],
                            labelCenterX,
                            labelStartY + (lineIndex * 14),
                            textPaint
                        );
                    }
                }
            }

            // 绘制横轴（底部线）
            using (var linePaint = new SKPaint())
            {
                linePaint.Color = SKColors.Black;
                linePaint.StrokeWidth = 2;
                linePaint.IsAntialias = true;

                canvas.DrawLine(
                    0,
                    maxBarAreaBottom + maxBarAreaHeight,
                    width,
                    maxBarAreaBottom + maxBarAreaHeight,
                    linePaint
                );
            }
        }
        catch
        {
            // 忽略所有异常，确保程序继续运行
        }
    }

    /// <summary>
    /// Draws horizontal stacked bars for Values_USBVendorXClass. Each segment's colour comes from
    /// its class name in VendorXCls, and the vendor labels sit to the left.
    /// </summary>
    private void OnCanvasViewPaintSurface_USBVendorXClass(object sender, SKPaintSurfaceEventArgs e)
    {
        try
        {
            if (e?.Surface == null) return;

            var canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.White);

            float width = e.Info.Width;
            float height = e.Info.Height;

            if (width <= 0 || height <= 0) return;

            var viewModel = BindingContext as DevicesViewModel;
            if (viewModel == null) return;
            if (viewModel.Values_USBVendorXClass == null) return;
            if (viewModel.CategoryLabels_USBVendor == null) return;

            float[,] results = viewModel.Values_USBVendorXClass;
            string[] LabelName = viewModel.CategoryLabels_USBVendor;
            string[,] VendorXCls = viewModel.CategoryLabels_VendorXCls;

            int rowCount = results.GetLength(0);
            int colCount = results.GetLength(1);

            if (rowCount == 0 || colCount == 0) return;

            float barAreaTop = 5;
            // This strip at the bottom holds the tick labels drawn at axisY + 12.
            float barAreaBottom = height * 0.12f; // 为底部刻度标签留空间
            float barAreaHeight = height - barAreaTop - barAreaBottom;

            if (barAreaHeight <= 0) return;

            // 计算柱状的高度（水平方向）
            float barHeight = barAreaHeight / rowCount; // 每个柱的高度
            float innerBarHeight = barHeight * 0.3f; // 内部柱的高度
            float barSpacing = (barHeight - innerBarHeight) / 2; // 上下间距

            // 计算最大总和
            float maxValue = 0;
            for (int i = 0; i < rowCount; i++)
            {
                float sum = 0;
                for (int j = 0; j < colCount; j++)
                {
                    sum += results[i, j];
                }
                if (sum > maxValue) maxValue = sum;
            }

            if (maxValue <= 0) return;

            // 计算柱状图参数 - 从左往右绘制
            float barAreaLeft = 60; // 左侧标签区域宽度
            float barAreaRight = 20; // 右侧边距
            float barAreaWidth = width - barAreaLeft - barAreaRight;

            if (barAreaWidth <= 0) return;

            int labelCount_2 = 5;
            // Tick labels step by ceil(maxValue / 5) across barAreaWidth.
            float maxLabelDivision_2 = (float)Math.Ceiling(maxValue / labelCount_2);

            // 绘制堆叠横向柱
            for (int i = 0; i < rowCount; i++)
            {
                float barTop = barAreaTop + i * barHeight + barSpacing;
                float xPos = barAreaLeft;

                for (int j = 0; j < colCount; j++)
                {
                    // These bars scale to the rounded tick range, so bar lengths match the axis
                    // labels.
                    float segmentWidth = results[i, j] / (maxLabelDivision_2 * labelCount_2) * barAreaWidth;

                    if (segmentWidth > 0)
                    {
                        // 根据类别获取对应的颜色
                        SKColor barColor = SKColors.Gray; // 默认颜色
                        // VendorXCls is read with the same [i, j] as results, so it must have at
                        // least the same shape. A class with no entry in the colour map stays
                        // gray.
                        string classKey = VendorXCls[i, j];
                        if (!string.IsNullOrEmpty(classKey) &&
                            RestfulAPI_SimDatabase.ProtSense.UsbClassData.ClassesColors.TryGetValue(classKey, out string colorString))
                        {
                            // A colour string that SKColor.Parse cannot read throws, and the catch
                            // ends the chart at this segment.
                            barColor = SKColor.Parse(colorString);
                        }

                        using (var paint = new SKPaint())
                        {
                            paint.Style = SKPaintStyle.Fill;
                            paint.Color = barColor;
                            paint.IsAntialias = true;

                            // 绘制堆叠矩形段
                            canvas.DrawRect(
                                xPos,
                                barTop,
                                segmentWidth,
                                innerBarHeight,
                                paint
                            );
                        }

                        xPos += segmentWidth; // 移动到下一段的位置
                    }
                }

                // 绘制纵轴标签（左侧）
                using (var textPaint = new SKPaint())
                {
                    textPaint.Color = SKColors.Black;
                    textPaint.TextSize = 9;
                    textPaint.IsAntialias = true;
                    textPaint.TextAlign = SKTextAlign.Right; // 设置文字右对齐

                    string labelText = LabelName[i];

                    // 跳过空标签
                    if (string.IsNullOrEmpty(labelText)) continue;

                    float labelX = barAreaLeft - 5; // 标签X位置（靠右）

                    // 定义多行文本显示参数
                    float maxLabelWidth = barAreaLeft - 5;
                    var lines = new List<string>();

                    // 智能分行处理 - 考虑单词边界
                    string[] words = labelText.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string currentLine = "";
                    foreach (string word in words)
                    {
                        string testLine = string.IsNullOrEmpty(currentLine) ? word : $"{currentLine} {word}";
                        float testWidth = textPaint.MeasureText(testLine);

                        if (testWidth <= maxLabelWidth)
                        {
                            currentLine = testLine;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(currentLine))
                            {
                                lines.Add(currentLine);
                            }
                            currentLine = word;
                        }
                    }

                    if (!string.IsNullOrEmpty(currentLine))
                    {
                        lines.Add(currentLine);
                    }

                    // 绘制多行文本
                    for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                    {
                        canvas.DrawText(
                            lines[lineIndex],
                            labelX,
                            2 + barTop + innerBarHeight / 2 + (lineIndex * 12),
                            textPaint
                        );
                    }
                }
            }

            // 绘制纵轴（左侧线）
            using (var linePaint = new SKPaint())
            {
                linePaint.Color = SKColors.Black;
                linePaint.StrokeWidth = 2;
                linePaint.IsAntialias = true;

                canvas.DrawLine(
                    barAreaLeft,
                    barAreaTop,
                    barAreaLeft,
                    barAreaTop + barAreaHeight,
                    linePaint
                );
            }

            // 绘制底部标签（横轴刻度）
            if (maxLabelDivision_2 <= 0) return;

            float labelSpacing_2 = barAreaWidth / labelCount_2; // 均分宽度
            if (labelSpacing_2 <= 0) return;

            // 绘制均分线和底部标签
            using (var gridPaint = new SKPaint())
            {
                gridPaint.Color = SKColors.LightGray;
                gridPaint.StrokeWidth = 1;
                gridPaint.IsAntialias = true;

                using (var labelPaint = new SKPaint())
                {
                    labelPaint.Color = SKColors.Gray;
                    labelPaint.TextSize = 9;
                    labelPaint.IsAntialias = true;
                    labelPaint.TextAlign = SKTextAlign.Center;

                    float axisY = barAreaTop + barAreaHeight;

                    for (int i = 0; i <= labelCount_2; i++)
                    {
                        float x_2 = barAreaLeft + i * labelSpacing_2;

                        // 绘制竖直均分线
                        canvas.DrawLine(x_2, barAreaTop, x_2, axisY, gridPaint);

                        // Unlike the vertical charts, the zero tick here is labelled.
                        string currentLabel = (i * maxLabelDivision_2).ToString();

                        // 绘制标签
                        canvas.DrawText(
                            currentLabel,
                            x_2,
                            axisY + 12,
                            labelPaint
                        );
                    }

                    // 绘制横轴（底部线）
                    using (var linePaint = new SKPaint { Color = SKColors.Black, StrokeWidth = 2, IsAntialias = true })
                    {
                        canvas.DrawLine(
                            barAreaLeft,
                            axisY,
                            width - barAreaRight,
                            axisY,
                            linePaint
                        );
                    }
                }
            }
        }
        catch
        {
            // 忽略所有异常，确保程序继续运行
        }
    }

    // 固件时间信息 - 固件更新时间信息
    private async Task FWUpdateTimesPopPageEvent(object? sender, EventArgs e)
    {
        // A new popup is built for every open, and the field keeps the latest one.
        fWUpdateTimesPopPage = new FWUpdateTimesPopPage();
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {

            // Popups must be shown from the UI thread. The await lasts until the popup is closed.
            await this.ShowPopupAsync(fWUpdateTimesPopPage);
        });
    }

    // 能效信息 - 能效计算公式信息
    private async Task EnergySavedPopPageEvent(object? sender, EventArgs e)
    {
        // The field keeps the newest instance so the close handler below can reach it.
        energySavedInfoPopPage = new EnergySavedInfoPopPage();
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {

            await this.ShowPopupAsync(energySavedInfoPopPage);
        });
    }

    /// <summary>
    /// This handler is async void because it answers an event. It closes only the most recently
    /// opened energy popup.
    /// </summary>
    private async void DeviceViewModel1_EnergySavedClosePageEvent(object? sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // The field is null until the popup has been opened once.
            if (energySavedInfoPopPage != null)
            {
                energySavedInfoPopPage.Close();
            }
        });
    }
}
