using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ConfigUpdateTool
{
    class MelreBex
    {
        /// <summary>
        /// Entry point. Every exit leaves through Environment.Exit, so the process exit code is the
        /// only result callers see: 4 for a bad argument count, 1 when outside the check interval,
        /// the test-mode code, or otherwise the final OBTEZO_RESULT value.
        /// </summary>
        private static void Main(string[] args)
        {
            CommonFunction.OBTEZO_RESULT final_OBTEZO = CommonFunction.OBTEZO_RESULT.OBTEZO_RESULT_UNKOWN;
            CommonFunction objCFand = new CommonFunction();

            int isErrCheck = 0;
            isErrCheck = objCFand.Init();
            objCFand.WriteLog("[OBTEZOInfo] init completed.", false);

            string arg1 = "";
            string arg2 = "";

            if (args.Length != 2)
            {
                objCFand.WriteLog("[OBTEZOErr] Number of args is not correct.", false);
                System.Environment.Exit(4);
            }
            else
            {
                arg1 = args[0];
                arg2 = args[1];
            }
            // Any value other than the literal "0" counts as true, including an empty string or
            // "false".
            bool arg1Check = (arg1 == "0") ? false : true;
            bool arg2Check = (arg2 == "0") ? false : true;

            if (isErrCheck == 0)
            {
                isErrCheck = objCFand.GetReference();
                objCFand.WriteLog("[OBTEZOInfo] Got reference.", false);
                // A return of 13 leads to a second GetReference call and sets didRefUpdated, which
                // RestoreBackup reads later.
                if (isErrCheck == 13)
                {
                    // update reference 
                    isErrCheck = objCFand.GetReference();
                    objCFand.didRefUpdated = true;

                }
            }

            bool isTestMode = false;
            if (isErrCheck == 0)
            {
                int exitCode_TestMode = 0;
                // When this returns true, the process exits with the code it filled in and skips
                // the backup restore and the interval check.
                if (objCFand.CheckTestModeErr(ref exitCode_TestMode))
                {
                    objCFand.WriteLog(String.Format("[OBTEZOInfo] CheckConfig ExitCode [{0}] LastVersion [{1}] LatestVersion [{2}] ", (int)exitCode_TestMode, (string)objCFand.lastVersion, (string)objCFand.latestVersion), false);
                    System.Environment.Exit(exitCode_TestMode);
                }
            }

            objCFand.RestoreBackup(objCFand.didRefUpdated);
            objCFand.GetLastVersion();

            int initErrCheck = isErrCheck;
            isErrCheck = objCFand.CheckInterval(false);
            // Leaves only when the interval has not elapsed and neither forceCheckForUpdate nor
            // the second argument requests a check.
            if (isErrCheck == 15 && !objCFand.forceCheckForUpdate && !arg2Check)
            {//not the interval
                System.Environment.Exit(1);
            }

  
            // Restoring the result from before the interval check discards the CheckInterval
            // result, so the update chain below starts when initialization succeeded.
            isErrCheck = initErrCheck;
            if (isErrCheck == 0)
            {
                isTestMode = objCFand.CheckTestMode();
            }

            if (!isTestMode)
            {
                if (isErrCheck == 0)
                {
                    isErrCheck = objCFand.GetLastVersion();
                }
                if (isErrCheck == 0)
                {// process 종료
                    isErrCheck = objCFand.CheckProcess();
                }
                if (isErrCheck == 0)
                {// 서버 응답값 획득.
                    isErrCheck = objCFand.GetServerResponse();
                }
                if (isErrCheck == 0)
                {//획득한 응답값을 json 파싱. error handling 포함.
                    isErrCheck = objCFand.JsonResultCheck();
                }

                if (isErrCheck == 0)
                {   // install 할 Config 여부 및 정보 로그 작성
                    isErrCheck = objCFand.JsonResultInfo();
                }
                else if (isErrCheck == 2)
                {
                    objCFand.WriteLog("[OBTEZOInfo] OBTEZO_RESULT_ALREADY_UP_TO_DATE", false);
                    // Code 2 from JsonResultCheck is mapped to 10 so the download steps below are
                    // skipped.
                    isErrCheck = 10;
                    final_OBTEZO = CommonFunction.OBTEZO_RESULT.OBTEZO_RESULT_ALREADY_UP_TO_DATE;
                }
                else
                {
                    objCFand.WriteLog("[OBTEZOErr] Failed to connect to server", false);
                    // 0x13 is hexadecimal, which is 19, and differs from the decimal 13 tested
                    // earlier.
                    isErrCheck = 0x13;
                    final_OBTEZO = CommonFunction.OBTEZO_RESULT.OBTEZO_RESULT_UNKOWN;
                }
                if (isErrCheck == 0)
                {// Config 다운로드
                    isErrCheck = objCFand.DownloadConfig();
                }
                if (isErrCheck == 0)
                {// 다운로드 받은 Config 의 hash 값 확인
                    isErrCheck = objCFand.CheckHash();
                }
                if (isErrCheck == 0)
                {// 다운로드 받은 Config 의 파일 크기 확인
                    isErrCheck = objCFand.CheckSize();
                }
                if (isErrCheck == 0)
                {// 다운로드 받은 Config 압축 해제
                    isErrCheck = objCFand.UnzipConfig();
                }
            }
            else
            {
                if(isErrCheck == 0)
                    isErrCheck = objCFand.CopyTestModeFile();
            }


            if (isErrCheck == 0)
            {
                isErrCheck = objCFand.GetDownloadVersion(); // 다운로드한 파일내에 있는 버전 체크해서 저장.
            }
            else
            {
                objCFand.WriteLog(String.Format("errcode: {0}", (int)isErrCheck), true);
            }

            // Test mode reaches the install step even when an earlier step failed. installProfile
            // receives final_OBTEZO by ref and its return value then overwrites it.
            if (isErrCheck == 0 || isTestMode)
            {// 압축 해제된 파일 적용
                // error is avoided regardless of the installation result.
                final_OBTEZO = (CommonFunction.OBTEZO_RESULT)objCFand.installProfile(arg1Check, arg2Check, ref final_OBTEZO);
            }

            // error is avoided regardless of the installation result.
            if (isErrCheck == 0)
            {// config 정보 업데이트.
                objCFand.UpdateXml("LatestVersion", objCFand.latestVersion);
            }
            // error is avoided regardless of the installation result.
            if (isErrCheck == 0 || isErrCheck == 10)
            {// config 정보 업데이트 -- checkdate, updatecount
                objCFand.UpdateXml("CheckDate", objCFand.GetToday("yyyyMMdd"));
                objCFand.UpdateXml("CheckCount", objCFand.xmlCheckConfigCount.ToString());
                // From here on, isErrCheck holds updateFlag, so the latest-version and update-date
                // steps depend on that flag rather than on the download chain.
                isErrCheck = objCFand.updateFlag;
               

            }
            else
            {
                objCFand.WriteLog("[OBTEZOInfo] CheckDate writing test.", true);
                // CheckDate is written on both branches, so a failed run still records that a
                // check took place.
                objCFand.UpdateXml("CheckDate", objCFand.GetToday("yyyyMMdd"));
            }


            if (isErrCheck == 0)
            {
                isErrCheck = objCFand.GetLatestVersion();
            }
            // error is avoided regardless of the installation result.
            if (isErrCheck == 0)
            {// config 정보 업데이트.
                objCFand.UpdateXml("UpdateDate", objCFand.GetToday("yyyyMMdd"));
                objCFand.UpdateXml("UpdateCount", objCFand.xmlUpdateConfigCount.ToString());
            }

            objCFand.WriteLog(String.Format("CheckConfig ExitCode [{0}] LastVersion [{1}] LatestVersion [{2}]", (int)isErrCheck, (string)objCFand.lastVersion, (string)objCFand.latestVersion), false);
            objCFand.WriteLog("Update tool returned with 0x" + final_OBTEZO.ToString("X"), false);
            System.Environment.Exit((int)final_OBTEZO);
        }
    }
}
