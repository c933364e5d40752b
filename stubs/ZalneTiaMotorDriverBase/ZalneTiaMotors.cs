// Stand in for the ZalneTia focus, white reference and camera lift motor drivers, which are not
// part of this code base: the ZalneTia stages and their SDK are not on these machines. They refuse
// to initialize.
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.ZalneTia.ZalneTiaMotorDriverBase;

public class ZalneTiaFocusMotor : AbsentMotor;

public class ZalneTiaWhiteReferenceMotor : AbsentMotor;

public class ZalneTiaCameraLiftMotor : AbsentMotor;

public class ZalneTiaCameraLiftModbusMotor : AbsentMotor;
