/*
 * Byte-sized status codes in which Success, Failure and Rejected alias Ok, Fail and NotSupported.
 */
namespace Symbol {
    enum ReportStatusType:byte {
        Ok=1,
        Fail=2,
        NotSupported=3,
        NotNow=4,
        Success=Ok,
        Failure=Fail,
        Rejected=NotSupported,
    }
}
