namespace zalnetia
{
    /// <summary>
    /// Describes the current FTIR calibration status of a ZalneTia instrument
    /// </summary>
    public enum CalibrationStatus
    {
        /// <summary>
        /// Calibration status is not available in this format (read from the HSI file)
        /// </summary>
        FTIR_CALIBRATION_NA = 0,
        /// <summary>
        /// Calibration recommendation status
        /// </summary>
        FTIR_CALIBRATION_RECOMMENDED = 1,
        /// <summary>
        /// Calbiration nominal status
        /// </summary>
        FTIR_CALIBRATION_NOMINAL = 2,
        /// <summary>
        /// Calibration required status A
        /// </summary>
        FTIR_CALIBRATION_REQUIRED_A = 3,
        /// <summary>
        /// Calibration required status B
        /// </summary>
        FTIR_CALIBRATION_REQUIRED_B = 4,
        /// <summary>
        /// Data structure error (in HSI file), inconsistent or wrong information returned
        /// </summary>
        FTIR_CALIBRATION_UNKNOWN = -5,
        /// <summary>
        /// Calibration status is unknown (same as FTIR_CALIBRATION_UNKNOWN)
        /// </summary>
        CALIBRATION_STATUS_UNKNOWN = FTIR_CALIBRATION_UNKNOWN,
        /// <summary>
        /// Calibration applied status
        /// </summary>
        CALIBRATION_STATUS_APPLIED = 5,
        /// <summary>
        /// Calibrated status
        /// </summary>
        CALIBRATION_STATUS_CALIBRATED = 6
    }
}
