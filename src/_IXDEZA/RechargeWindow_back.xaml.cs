using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;
using _IXDEZA.Net;
using System.Windows.Documents;

namespace _IXDEZA
{
    /// <summary>
    /// RechargeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class RechargeWindow_back : Window
    {
        CookiedHttp cookiedHttp = CookiedHttp.GetCookiedHttp();
        Thread CheckResultThread;
        PaymentData alipay, wechat;
        
        bool checkResult = true;
        public RechargeWindow_back()
        {
            InitializeComponent();
            Initialize(RechargeOption.option900,false);
            CheckResultThread = new Thread(() =>
            {
                while (checkResult)
                {
                    try
                    {
                        int? result = null;
                        try
                        {
                            if (alipay != null) result = cookiedHttp.GetRechargeResult(PayType.alipay, alipay.OrderID);
                        }
                        catch (HttpException error)
                        {
                            if (error.Error.Code == 623 || error.Error.Code==633)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    MessageBox.Show(this,"交易超时，请重新打开该充值窗口");
                                    Close();
                                });
                                
                            }
                        }
                        
                        try
                        {
                            if (wechat != null) result = cookiedHttp.GetRechargeResult(PayType.wechat, wechat.OrderID);
                        }
                        catch (HttpException error)
                        {
                            if (error.Error.Code == 623 || error.Error.Code == 633)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    MessageBox.Show(this, "交易超时，请重新打开该充值窗口");
                                    Close();
                                });

                            }
                        }
                        
                        Thread.Sleep(1000);
                        if (result != null)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show(this, "充值成功！可用次数+" + result);
                                DialogResult = true;
                                Close();
                            });
                        }
                    }
                    catch(ThreadAbortException e)
                    {
#if DEBUG
                        Debug.WriteLine(e.Message);
#endif
                    }
                    catch (System.Exception ex)
                    {
                        Dispatcher.Invoke(() => MessageBox.Show(this, ex.Message));
                    }
                }
            })
            { IsBackground = true };
            CheckResultThread.Start();

        }
        public RechargeWindow_back(Window owner) : this()
        {
            this.Owner = owner;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }
        
        public void Initialize(RechargeOption option,bool fromEvent)
        {
            if (fromEvent && !this.IsLoaded) return;
            Tools.ThreadPoolTryCatch(() =>
            {
                alipay = cookiedHttp.GetPaymentData(PayType.alipay, option);
                aliPayCodeI?.Dispatcher.Invoke(() =>
                {
                    aliPayCodeI.Source = alipay.QrCode;
                    feeRun.Text = alipay.Fee.ToString();
                });

            });

            Tools.ThreadPoolTryCatch(() =>
            {
                wechat = cookiedHttp.GetPaymentData(PayType.wechat, option);
                wechatCodeI?.Dispatcher.Invoke(() =>
                {
                    wechatCodeI.Source = wechat.QrCode;
                    feeRun.Text = wechat.Fee.ToString();
                });

            });
        }

        private void Option100RB_Checked(object sender, RoutedEventArgs e)
        {
            Initialize(RechargeOption.option900,true);
        }

        private void Option1000RB_Checked(object sender, RoutedEventArgs e)
        {
            Initialize(RechargeOption.option6299,true);
        }

        private void CloseI_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            checkResult = false;
            if (CheckResultThread != null && CheckResultThread.IsAlive) CheckResultThread.Abort();
            Tools.ThreadPoolTryCatch(() =>
            {
                App.userInfo = cookiedHttp.GetUserBasicInfo(true);
            });
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var processStartInfo = new ProcessStartInfo()
            {
                FileName = (sender as Hyperlink).NavigateUri.AbsoluteUri
            };
            Process.Start(processStartInfo);
        }
    }
}
