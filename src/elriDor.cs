/*
 * Sets up a Windows service whose constructor creates seven System.Timers timers. Each timer takes
 * its interval from a Global.getInstance call and has its Elapsed event bound to one of the
 * class's work methods. An AESEncDecryption helper is created last. The timers are built but not
 * started, so none fires until Start is called or Enabled is set; when they do fire, Elapsed runs
 * on thread-pool threads, so handlers can overlap.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Timers;
using System.Web.Helpers;
using System.Web.Script.Serialization;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Each timer is paired with a public tick counter that starts at zero; the constructor
        /// leaves them unchanged.
        /// </summary>
        public int EOWTimerTick = 0;
        private System.Timers.Timer EOWTimer;
        public int ScheduledTimerTick = 0;
        private System.Timers.Timer ScheduledTimer;
        public int EOBDTimerTick = 0;
        private System.Timers.Timer EOBDTimer;
        public int RTTimerTick = 0;
        private System.Timers.Timer RTTimer;
        public int RecTimerTick = 0;
        private System.Timers.Timer RecTimer;
        public AESEncDecryption encDec;
        public int EOMTimerTick = 0;
        private System.Timers.Timer EOMTimer;
        public int EODTimerTick = 0;
        private System.Timers.Timer EODTimer;
        private bool isStopped = false;
        private System.ComponentModel.IContainer components = null;

        public elriDor()
        {
            InitializeComponent();

            // The Timer constructor throws ArgumentException if an interval is zero, negative or
            // above Int32.MaxValue, which would stop the service object from being created.
            EOBDTimer = new System.Timers.Timer(Global.getInstance("true").defaultEOBDTimerDelay);
            EOBDTimer.Elapsed += new System.Timers.ElapsedEventHandler(EOBDWorkProcess);

            ScheduledTimer = new System.Timers.Timer(Global.getInstance("true").defaultScheduledTimerDelay);
            ScheduledTimer.Elapsed += new System.Timers.ElapsedEventHandler(ScheduledWorkProcess);

            RTTimer = new System.Timers.Timer(Global.getInstance("false").defaultRTTimerDelay);
            RTTimer.Elapsed += new System.Timers.ElapsedEventHandler(RTWorkProcess);

            RecTimer = new System.Timers.Timer(Global.getInstance("").defaultRecTimerDelay);
            RecTimer.Elapsed += new System.Timers.ElapsedEventHandler(RecWorkProcess);

            EOWTimer = new System.Timers.Timer(Global.getInstance("EOW").defaultEOWTimerDelay);
            EOWTimer.Elapsed += new System.Timers.ElapsedEventHandler(EOWWorkProcess);

            EOMTimer = new System.Timers.Timer(Global.getInstance("EOM").defaultEOMTimerDelay);
            EOMTimer.Elapsed += new System.Timers.ElapsedEventHandler(EOMProcess);

            EODTimer = new System.Timers.Timer(Global.getInstance("EOD").defaultEODTimerDelay);
            EODTimer.Elapsed += new System.Timers.ElapsedEventHandler(EODProcess);

            // The helper is kept in a public field so other members can reuse one instance.
            encDec = new AESEncDecryption();
        }
    }
}
