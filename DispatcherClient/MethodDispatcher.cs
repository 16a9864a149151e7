using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Windows.Threading;
using System.Threading;

namespace DispatcherClient
{
    public delegate string ActualizeLaserTemperature(int ledlasno, int tempno);
    public delegate string ActualizePosition(int posp);
    public delegate void AddToPlotter(double x, double y);
    public delegate void AddToPlotterArray(int[] x, double[] y);
    public delegate void AddToPlotterTrace(int n, double[] y);
    public delegate void AddToPositionTable(int f, int l, List<int> val);
    public delegate void CallbackBreak(string problem, object two);
    public delegate void CallbackOne();
    public delegate void ClearPlotter(bool b);
    public delegate void InformationLine(string s);
    public delegate void GuiEnabling(bool b);
    public delegate string GetNameByIndex(int i);
    public delegate void UpdateStatusLineOne(int pos, int temp, int laserpow, int ledpow, int stat);

    /// <summary>
    /// This class first finds all methods in a class.
    /// If there is defined attributes with the methods than a list of MethodDispatcherCompact is made.
    /// When a command for the communication is given, the TcpCommunication to Engine is called.
    /// If the name of the attribute is defined then a new socket is opened.
    /// If not, then is waited until the previous TcpCommunication is over.
    /// After opening the socket a new thread is created and the procedure TcpCommunicationMethod is executed in that thread.
    /// Inside the procedure the defined method is called. When the method is over, the thread ends.
    /// The socket is closed by the TcpCommClient class.
    /// If there is a reasons, that several TcpcommunicationMethod are running at the same time, the Gui control
    /// TheDummyControl is used to access the gui thread.
    /// </summary>
    public class MethodDispatcher
    {
        public static bool ConnectionFlag = false;
        Control MyDummyControl;
        CallbackOne MyCallbackStart;
        CallbackOne MyCallbackEnd;
        CallbackBreak MyCallbackBreak;
        GetNameByIndex MyGetCapillariesName;
        GetNameByIndex MyGetRunsName;



        GuiEnabling MyGuiEnabling;
        CallbackOne MyGuiTimerStart;
        InformationLine MyInformationLine;
        UpdateStatusLineOne MyUpdateStatusLineOne;
        //to be called by TcpCommClient
        CallbackOne MyNextToCall;
        Request PRequest = new Request();
        TcpCommClient PTcpClient = new TcpCommClient();
        //contains all the neccesary things to be called when a specific command is given
        Dictionary<uint, MethodDispatcherCompact> MapOfMethods = new Dictionary<uint, MethodDispatcherCompact>();

        public MethodDispatcher()
        {
        }
        public Control DummyControl
        {
            set
            {
                MyDummyControl = value;
                PTcpClient.DummyControl = MyDummyControl;
            }
        }
        public CallbackOne CallbackStart
        {
            set
            {
                MyCallbackStart = value;
            }
        }
        public CallbackOne CallbackEnd
        {
            set
            {
                MyCallbackEnd = value;
            }
        }
        public CallbackBreak CallbackBreak
        {
            set
            {
                MyCallbackBreak = value;
            }
        }
        public GuiEnabling GuiEnabling
        {
            set
            {
                MyGuiEnabling = value;
                PTcpClient.GuiEnabling = MyGuiEnabling;
            }
        }
        public CallbackOne GuiTimerStart
        {
            set
            {
                MyGuiTimerStart = value;
            }
        }
        public InformationLine InformationLine
        {
            set
            {
                MyInformationLine = value;
            }
        }
        public CallbackOne NextToCall
        {
            set
            {
                MyNextToCall = value;
                PTcpClient.NextToCall = MyNextToCall;
            }
        }
        public UpdateStatusLineOne UpdateStatusLineOne
        {
            set
            {
                MyUpdateStatusLineOne = value;
            }
        }
        public GetNameByIndex GetCapillariesName
        {
            set
            {
                MyGetCapillariesName = value;
            }
        }
        public GetNameByIndex GetRunsName
        {
            set
            {
                MyGetRunsName = value;
            }
        }


        /// <summary>
        /// Method Init is used for initialize the MethodDispatcher. A class is loaded, which is needed to be activated.
        /// The the class is analized for several methods, which might have Attributes.
        /// When such attributes are found, a MethodDispatcherCompact is created with the method and other properties and is added to the list: MapOfMethods
        /// </summary>
        /// <param name="ob">Object containing methods with Attribute MethodsTcpAttribute</param>
        public void Init(object ob)
        {
            //we need to define the MyTcpClient in the class where the methods are
            MethodsParentClass methclass = (MethodsParentClass)ob;
            // The cast above throws InvalidCastException when ob is not a MethodsParentClass, and
            // then nothing is registered.
            methclass.TcpCommClient = PTcpClient;
            // The delegate is copied at this moment. UpdateStatusLineOne must therefore be set
            // before Init, because a later assignment does not reach PTcpClient.
            PTcpClient.UpdateStatusLineOne = MyUpdateStatusLineOne;

            Type objectGetType = ob.GetType();
            // GetMethods returns only public methods, inherited ones included, so a tagged private
            // method is never registered. GetCustomAttributes(false) ignores attributes declared
            // only on an overridden base method.
            MethodInfo[] methodInfo = objectGetType.GetMethods();
            uint cc = 0;
            bool ns;

            for (int i = 0; i < methodInfo.Length; ++i)
            {
                Object[] obAttribut = methodInfo[i].GetCustomAttributes(false);
                if (obAttribut.Length > 0)
                {
                    for (int k = 0; k < obAttribut.Length; ++k)
                    {
                        if (obAttribut[k] is MethodsTcpAttribute)
                        {
                            cc = ((MethodsTcpAttribute)obAttribut[k]).CommandExecute;
                            ns = ((MethodsTcpAttribute)obAttribut[k]).NewSocket;
                            MethodDispatcherCompact mdc = new MethodDispatcherCompact();
                            mdc.MethodInfo = methodInfo[i];
                            mdc.CmdExecute = cc;
                            mdc.NewSocket = ns;
                            mdc.ObjectWithMethods = ob;
                            // Dictionary.Add throws ArgumentException on a key already present. So
                            // every CommandExecute must be unique, and Init can run only once per
                            // dispatcher. A method carrying two MethodsTcpAttribute gets one entry
                            // per attribute.
                            MapOfMethods.Add(cc, mdc);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true once the command has been handed to PTcpClient with a new thread. Returns
        /// false when the shared connection is busy or Open fails.
        /// </summary>
        public bool TcpCommunication(object capy, string info)
        {
            // capy must be a MethodDispatcherParameters whose cmd was registered by Init.
            // Otherwise the cast or the dictionary lookup below throws.
            MethodDispatcherParameters mmp = (MethodDispatcherParameters)(capy);
            //bool ns the value is assigned when the method was loaded
            bool ns = MapOfMethods[mmp.cmd].NewSocket;
            if (!ns)
            {
                // A shared-socket command is refused with false while TcpCommClient.Busy reports
                // true. A NewSocket command skips this check.
                if (TcpCommClient.Busy(true)) return false;
            }
            //we can use also the dummy, but then we have to open the connection before and the parameters are the same
            if (!PTcpClient.Open(ns))
            {
                // ConnectionFlag is static, so it holds the outcome of the last Open made by any
                // dispatcher.
                MethodDispatcher.ConnectionFlag = false;
                if (!ns) TcpCommClient.Busy(false);
                return false;
            }
            else
            {
                MethodDispatcher.ConnectionFlag = true;
                PTcpClient.ThreadTcpComm = new Thread(TcpCommunicationMethod);
                // For example, cmd 26 with PCounter 3 gives the name "TcpComm_1A_3".
                PTcpClient.ThreadTcpComm.Name = "TcpComm_" + mmp.cmd.ToString("X") + "_" + TcpCommClient.PCounter;
                PTcpClient.Execute(capy);
                return true;
            }
        }
        /// <summary>
        /// Runs on the worker thread. It locks the screen, invokes the method registered for
        /// methpar.cmd, and then uses the result to decide whether the screen stays locked for the
        /// next step.
        /// </summary>
        public void TcpCommunicationMethod(object oxdata)
        {
            // 12 is the result that keeps a sequence going: NextToCall stays set and the screen
            // stays locked for the next step. Any other return value drops the sequence and
            // unlocks the screen. If the invoked method throws, result stays 12, and the catch
            // below does the unlocking and clears MyNextToCall itself.
            int result = 12;
            try
            {
                // Controls belong to the GUI thread, so locking goes through Dispatcher.Invoke.
                // Failures are swallowed so that an unset DummyControl or GuiEnabling does not
                // stop the command itself.
                MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, false);
            }
            catch
            {
            }
            MethodDispatcherParameters methpar = (MethodDispatcherParameters)(oxdata);
            uint cmd = methpar.cmd;
            MethodInfo methInfo = MapOfMethods[cmd].MethodInfo;
            object objectContainingMethod = MapOfMethods[cmd].ObjectWithMethods;
            try
            {
                // The tagged method must take one object parameter and return int. Any other
                // return type makes the cast throw, and the catch below handles that like a
                // failure of the method.
                result = (int)methInfo.Invoke(objectContainingMethod, new object[] { oxdata });
                if (result != 12)
                {
                    // The NextToCall setter copied the delegate into PTcpClient, so clearing the
                    // field alone would leave TcpCommClient holding the old delegate. Both copies
                    // are cleared.
                    MyNextToCall = null;
                    PTcpClient.NextToCall = null;
                    MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, true);
                }
            }
            catch (Exception)
            {
                try
                {
                    MyNextToCall = null;
                    PTcpClient.NextToCall = null;
                    MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, true);
                }
                catch (Exception)
                {
                    MyNextToCall = null;
                }
            }

            try
            {
                // guiswitchon unlocks the screen whatever the result was.
                if (methpar.guiswitchon)
                    MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, true);
            }
            catch (Exception)
            {
            }

            // -1 reports a hardware error. The message stays for 2 seconds on this worker thread
            // before the sequence is dropped and the screen unlocked.
            if (result.Equals(-1))
            {
                try
                {
                    MyDummyControl.Dispatcher.Invoke(MyInformationLine, "Hardware Error - Please Check the Gate");
                    Thread.Sleep(2000);
                    //there was an error - the gate didnt print the line
                    //get ready
                    MyNextToCall = null;
                    PTcpClient.NextToCall = null;
                    MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, true);
                }
                catch (Exception)
                {
                    MyNextToCall = null;
                    PTcpClient.NextToCall = null;
                }
            }
        }
    }
    //sends data to the central computer
    //used by TcpCommClient when TcpCommunication is called
    public delegate void ReceivedDataToControl(uint cmd, int[] data);
    public class PropertyDispatcherCompact
    {
        public PropertyInfo propertyInfo;
        public Control ccontrol;
        public uint cmdSend;
        public uint cmdReceive;
        public Type controltype;
        public bool higherPriority;
    }
    /// <summary>
    /// Allowed on properties only. The constructor takes the send command, receive command, control
    /// name and priority, in that order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyDispatcherAttribute : Attribute
    {
        uint MyCommandSend;
        uint MyCommandReceive;
        string MyControlName;
        bool MyHigherPriority;
        public uint CommandSend
        {
            get
            {
                return MyCommandSend;
            }
            set
            {
                MyCommandSend = value;
            }
        }
        public uint CommandReceive
        {
            get
            {
                return MyCommandReceive;
            }
            set
            {
                MyCommandReceive = value;
            }
        }
        public string ControlName
        {
            get
            {
                return MyControlName;
            }
            set
            {
                MyControlName = value;
            }
        }
        public bool HigherPriority
        {
            get
            {
                return MyHigherPriority;
            }
            set
            {
                MyHigherPriority = value;
            }
        }
        public PropertyDispatcherAttribute(uint s, uint r, string n, bool p)
        {
            MyCommandSend = s;
            MyCommandReceive = r;
            MyControlName = n;
            MyHigherPriority = p;
        }
    }
    /// <summary>
    /// Copies values between the tagged int and double properties of one object and named controls,
    /// and sends each one to the instrument as its own command. ValuesFromControl and
    /// ValuesToControl touch controls, so they must run on the GUI thread.
    /// </summary>
    public class PropertyDispatcher
    {
        Control MyDummyControl;
        CallbackOne MyCallbackStart;
        CallbackOne MyCallbackEnd;
        CallbackBreak MyCallbackBreak;
        GuiEnabling MyGuiEnabling;
        InformationLine MyInformationLine;
        object MyMethodObject;
        //to be called by gui when copying done
        CallbackOne MyNextToCall = null;
        Request PRequest = new Request();
        TcpCommClient PTcpClient = new TcpCommClient();

        List<PropertyDispatcherCompact> ListOfPropertyDispatcherCompact = new List<PropertyDispatcherCompact>();
        System.Globalization.NumberFormatInfo TheNumberFormatInfo = new System.Globalization.NumberFormatInfo();


        public PropertyDispatcher()
        {
            MyNextToCall = null;
        }
        public CallbackBreak CallbackBreak
        {
            set
            {
                MyCallbackBreak = value;
            }
        }
        public CallbackOne CallbackEnd
        {
            set
            {
                MyCallbackEnd = value;
            }
        }
        public CallbackOne CallbackStart
        {
            set
            {
                MyCallbackStart = value;
            }
        }
        public Control DummyControl
        {
            set
            {
                MyDummyControl = value;
                PTcpClient.DummyControl = MyDummyControl;
            }
        }
        public GuiEnabling GuiEnabling
        {
            set
            {
                MyGuiEnabling = value;
                PTcpClient.GuiEnabling = MyGuiEnabling;
            }
        }
        public InformationLine InformationLine
        {
            set
            {
                MyInformationLine = value;
            }
        }
        public CallbackOne NextToCall
        {
            set
            {
                MyNextToCall = value;
                PTcpClient.NextToCall = MyNextToCall;
            }
        }
        /// <summary>
        /// Takes a Grid with several controls such as TextBox or ComboBox
        /// Analizes the passed class for properties witrh PropertyDispatcherAttribute
        /// Finds the corresponding control to the Attribute
        /// Creates a list of class PropertyDispatcherCompact: propertyInfo, control, cmdSend, cmdReceive, higherPriority
        /// Order the list in a way, HigherPriority = True are at the begining
        /// </summary>
        /// <param name="xgrid">
        /// Is normaly the TableGrid
        /// </param>
        /// <param name="pclass">
        /// The PosControl expando Class or the Optics Expando class
        /// </param>
        public void Init(Grid xgrid, object pclass)
        {
            Type type = pclass.GetType();
            PropertyInfo[] propInfo = type.GetProperties();
            ListOfPropertyDispatcherCompact.Clear();
            MyMethodObject = pclass;
            List<PropertyDispatcherCompact> listCompactHigh = new List<PropertyDispatcherCompact>();
            List<PropertyDispatcherCompact> listCompactLow = new List<PropertyDispatcherCompact>();
            Object[] obAttribut;
            PropertyDispatcherCompact pdc;
            foreach (PropertyInfo pinfo in propInfo)
            {
                pdc = new PropertyDispatcherCompact();
                pdc.propertyInfo = pinfo;
                obAttribut = pinfo.GetCustomAttributes(false);
                if (obAttribut.Length > 0)
                {
                    // Only the first attribute is read, and it is cast to
                    // PropertyDispatcherAttribute. A property whose first attribute is of another
                    // type therefore makes Init throw InvalidCastException. Properties without
                    // attributes are skipped.
                    pdc.cmdReceive = ((PropertyDispatcherAttribute)obAttribut[0]).CommandReceive;
                    pdc.cmdSend = ((PropertyDispatcherAttribute)obAttribut[0]).CommandSend;
                    pdc.higherPriority = ((PropertyDispatcherAttribute)obAttribut[0]).HigherPriority;
                    // ControlName must name a Control in the name scope of xgrid. Otherwise
                    // FindName returns null and ccontrol stays null.
                    pdc.ccontrol = (Control)xgrid.FindName(((PropertyDispatcherAttribute)obAttribut[0]).ControlName);
                    if (pdc.higherPriority)
                        listCompactHigh.Add(pdc);
                    else
                        listCompactLow.Add(pdc);
                }
            }
            // High-priority entries come first, and each group keeps the GetProperties order, so
            // TcpToEngineMethod sends the high-priority values first.
            ListOfPropertyDispatcherCompact.AddRange(listCompactHigh);
            ListOfPropertyDispatcherCompact.AddRange(listCompactLow);
        }
        /// <summary>
        /// Without a grid every ccontrol stays null, so this setup serves only TcpToEngine.
        /// ValuesFromControl and ValuesToControl need controls.
        /// </summary>
        public void Init(object pclass)
        {
            Type type = pclass.GetType();
            PropertyInfo[] propInfo = type.GetProperties();
            ListOfPropertyDispatcherCompact.Clear();
            List<PropertyDispatcherCompact> listCompactHigh = new List<PropertyDispatcherCompact>();
            List<PropertyDispatcherCompact> listCompactLow = new List<PropertyDispatcherCompact>();
            MyMethodObject = pclass;
            Object[] obAttribut;
            PropertyDispatcherCompact pdc;
            foreach (PropertyInfo pinfo in propInfo)
            {
                pdc = new PropertyDispatcherCompact();
                pdc.propertyInfo = pinfo;
                obAttribut = pinfo.GetCustomAttributes(false);
                if (obAttribut.Length > 0)
                {
                    pdc.cmdReceive = ((PropertyDispatcherAttribute)obAttribut[0]).CommandReceive;
                    pdc.cmdSend = ((PropertyDispatcherAttribute)obAttribut[0]).CommandSend;
                    pdc.higherPriority = ((PropertyDispatcherAttribute)obAttribut[0]).HigherPriority;
                    if (pdc.higherPriority)
                        listCompactHigh.Add(pdc);
                    else
                        listCompactLow.Add(pdc);
                }
            }
            ListOfPropertyDispatcherCompact.AddRange(listCompactHigh);
            ListOfPropertyDispatcherCompact.AddRange(listCompactLow);
        }

        public bool TcpToEngine()
        {
            MyDummyControl.Dispatcher.Invoke(MyInformationLine, "Sending Data");
            // There is no NewSocket case here, so a busy connection refuses the whole send with
            // false.
            if (TcpCommClient.Busy(true)) return false;
            //if previously closed, then now the connection is opened
            if (!PTcpClient.Open(false))
            {
                TcpCommClient.Busy(false);
                return false;
            }
            //the connection stays open for all subsequent calls
            PTcpClient.ThreadTcpComm = new Thread(TcpToEngineMethod);
            PTcpClient.ThreadTcpComm.Name = "TcpComm_PD_" + TcpCommClient.PCounter;
            PTcpClient.Execute();
            return true;
        }
        public void TcpToEngineMethod(object oxdata)
        {
            MyDummyControl.Dispatcher.Invoke(MyGuiEnabling, false);
            int small;
            double large;
            uint cmd;
            ushort mf = 1;
            byte[] req = null;
            for (int i = 0; i < ListOfPropertyDispatcherCompact.Count; ++i)
            {
                cmd = ListOfPropertyDispatcherCompact[i].cmdSend;
                // Types are matched by name, so only int and double properties get a request.
                if (ListOfPropertyDispatcherCompact[i].propertyInfo.PropertyType.Name.Equals("Int32"))
                {
                    small = (int)ListOfPropertyDispatcherCompact[i].propertyInfo.GetValue(MyMethodObject, null);
                    req = PRequest.CreateRequest(cmd, mf, small);
                }
                else if (ListOfPropertyDispatcherCompact[i].propertyInfo.PropertyType.Name.Equals("Double"))
                {
                    large = (double)ListOfPropertyDispatcherCompact[i].propertyInfo.GetValue(MyMethodObject, null);
                    req = PRequest.CreateRequest(cmd, mf, large);
                }
                byte[] data = PTcpClient.SendAndReceive(req);
                try
                {
                    // A reply is taken only when it is exactly 21 bytes long. The layout is length
                    // 0-3, magic 4-7, mask 8-9, command 10-13, request id 14-15, message 16-19 and
                    // checksum 20. Any other length, or a null reply caught as an exception, ends
                    // the loop at once, so the remaining properties are not sent and "Ready" is
                    // not shown.
                    if (data.Length != 21)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    return;
                }
                UInt32 length = BitConverter.ToUInt32(data, 0);
                UInt32 magic = BitConverter.ToUInt32(data, 4);
                UInt16 mask = BitConverter.ToUInt16(data, 8);
                UInt32 recCmd = BitConverter.ToUInt32(data, 10);
                UInt16 reqid = BitConverter.ToUInt16(data, 14);
                UInt32 message = BitConverter.ToUInt32(data, 16);
                Byte checksum = data[data.Length - 1];
                Byte check = 0;
                // The sum runs over bytes 0 to 19 and wraps at 256. A total of 300 gives 44.
                for (int j = 0; j < data.Length - 1; ++j)
                    check += data[j];
            }
            MyDummyControl.Dispatcher.Invoke(MyInformationLine, "Ready");
        }


        /// <summary>
        /// Procedure takes all the controls in Table and accordingly to the list creates a ValueToCmd
        /// Takes the first control and finds the propertyInfo
        /// When a control is defined, no other properties are searched.
        /// This way only one PropertyInfo can be defined.
        /// finds the value from the control and sets the corresponding property info
        /// </summary>
        public void ValuesFromControl()
        {
            for (int i = 0; i < ListOfPropertyDispatcherCompact.Count; ++i)
            {
                if (ListOfPropertyDispatcherCompact[i].propertyInfo.PropertyType.Name.Equals("Int32"))
                {
                    int small = 1;
                    // The control type must match exactly, so a subclass of ComboBox or TextBox is
                    // left unchanged. A ComboBox with nothing selected gives -1.
                    if (ListOfPropertyDispatcherCompact[i].ccontrol.GetType().Equals(typeof(ComboBox)))
                    {
                        small = ((ComboBox)(ListOfPropertyDispatcherCompact[i].ccontrol)).SelectedIndex;
                        ListOfPropertyDispatcherCompact[i].propertyInfo.SetValue(MyMethodObject, small, null);
                    }
                    else if (ListOfPropertyDispatcherCompact[i].ccontrol.GetType().Equals(typeof(TextBox)))
                    {
                        // int.Parse uses the current culture and throws FormatException on empty
                        // or non-numeric text. The later properties are then left unset.
                        small = int.Parse(((TextBox)(ListOfPropertyDispatcherCompact[i].ccontrol)).Text);
                        ListOfPropertyDispatcherCompact[i].propertyInfo.SetValue(MyMethodObject, small, null);
                    }
                }
                else if (ListOfPropertyDispatcherCompact[i].propertyInfo.PropertyType.Name.Equals("Double"))
                {
                    double large;
                    // A comma is turned into a dot and parsed with a fresh NumberFormatInfo, whose
                    // decimal separator is '.'. So "3,5" and "3.5" both give 3.5 whatever the
                    // culture. Text holding both separators, such as "1,234.5", becomes "1.234.5"
                    // and throws FormatException.
                    large = double.Parse(((TextBox)(ListOfPropertyDispatcherCompact[i].ccontrol)).Text.Trim().Replace(',', '.'), TheNumberFormatInfo);
                    ListOfPropertyDispatcherCompact[i].propertyInfo.SetValue(MyMethodObject, large, null);
                }
            }
        }

        /// <summary>
        /// sets the property values to the controls.
        /// Done for all controls in the control table "control Grid".
        /// </summary>
        public void ValuesToControl()
        {
            for (int i = 0; i < ListOfPropertyDispatcherCompact.Count; ++i)
            {
                if (ListOfPropertyDispatcherCompact[i].propertyInfo.PropertyType.Name.Equals("Int32"))
                {
                    int small = (int)ListOfPropertyDispatcherCompact[i].propertyInfo.GetValue(MyMethodObject, null);
                    if (ListOfPropertyDispatcherCompact[i].ccontrol.GetType().Equals(typeof(ComboBox)))
                    {
                        ((ComboBox)(ListOfPropertyDispatcherCompact[i].ccontrol)).SelectedIndex = small;
                    }
                    else if (ListOfPropertyDispatcherCompact[i].ccontrol.GetType().Equals(typeof(TextBox)))
                    {
                        ((TextBox)(ListOfPropertyDispatcherCompact[i].ccontrol)).Text = small.ToString();
                    }
                }
                else if (ListOfPropertyDispatcherCompact[i].propertyInfo.PropertyType.Name.Equals("Double"))
                {
                    // ToString uses the current culture, so a comma culture shows "3,5", which
                    // ValuesFromControl reads back as 3.5.
                    double large = (double)ListOfPropertyDispatcherCompact[i].propertyInfo.GetValue(MyMethodObject, null);
                    ((TextBox)(ListOfPropertyDispatcherCompact[i].ccontrol)).Text = large.ToString();
                }
            }
        }
    }
}
