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
            CommonFunction commonFunction = new CommonFunction();

            int errCode = commonFunction.Init();
            commonFunction.WriteLog("[OBTEZOInfo] init completed.", false);

            string arg1 = "";
            string arg2 = "";

            if (args.Length != 2)
            {
                commonFunction.WriteLog("[OBTEZOErr] Number of args is not correct.", false);
                System.Environment.Exit((int)CommonFunction.OBTEZO_RESULT.OBTEZO_RESULT_UNKOWN);
            }
            else
            {
                arg1 = args[0];
                arg2 = args[1];
            }
            // Any value other than the literal "0" counts as true, including an empty string or
            // "false".
            bool arg1Check = arg1 != "0";
            bool arg2Check = arg2 != "0";

            if (errCode == 0)
            {
                errCode = commonFunction.GetReference();
                commonFunction.WriteLog("[OBTEZOInfo] Got reference.", false);
                // A return of 13 leads to a second GetReference call and sets didRefUpdated, which
                // RestoreBackup reads later.
                if (errCode == (int)CommonFunction.ExistCode.FailedReadRefereceFile)
                {
                    // update reference 
                    errCode = commonFunction.GetReference();
                    commonFunction.didRefUpdated = true;

                }
            }

            bool isTestMode = false;
            if (errCode == 0)
            {
                int exitCode_TestMode = 0;
                // When this returns true, the process exits with the code it filled in and skips
                // the backup restore and the interval check.
                if (commonFunction.CheckTestModeErr(ref exitCode_TestMode))
                {
                    commonFunction.WriteLog(String.Format("[OBTEZOInfo] CheckConfig ExitCode [{0}] LastVersion [{1}] LatestVersion [{2}] ", exitCode_TestMode, commonFunction.lastVersion, commonFunction.latestVersion), false);
                    System.Environment.Exit(exitCode_TestMode);
                }
            }

            commonFunction.RestoreBackup(commonFunction.didRefUpdated);
            commonFunction.GetLastVersion();

            int initErrCode = errCode;
            errCode = commonFunction.CheckInterval(false);
            // Leaves only when the interval has not elapsed and neither forceCheckForUpdate nor
            // the second argument requests a check.
            if (errCode == (int)CommonFunction.ExistCode.NotNextCheckDate && !commonFunction.forceCheckForUpdate && !arg2Check)
            {//not the interval
                System.Environment.Exit((int)CommonFunction.OBTEZO_RESULT.OBTEZO_RESULT_ALREADY_UP_TO_DATE);
            }

  
            // Restoring the result from before the interval check discards the CheckInterval
            // result, so the update chain below starts when initialization succeeded.
            errCode = initErrCode;
            if (errCode == 0)
            {
                isTestMode = commonFunction.CheckTestMode();
            }

            if (!isTestMode)
            {
                if (errCode == 0)
                {
                    errCode = commonFunction.GetLastVersion();
                }
                if (errCode == 0)
                {// process 종료
                    errCode = commonFunction.CheckProcess();
                }
                if (errCode == 0)
                {// 서버 응답값 획득.
                    errCode = commonFunction.GetServerResponse();
                }
                if (errCode == 0)
                {//획득한 응답값을 json 파싱. error handling 포함.
                    errCode = commonFunction.JsonResultCheck();
                }

                if (errCode == 0)
                {   // install 할 Config 여부 및 정보 로그 작성
                    errCode = commonFunction.JsonResultInfo();
                }
                else if (errCode == (int)CommonFunction.ExistCode.ResponseWithoutUpdate)
                {
                    commonFunction.WriteLog("[OBTEZOInfo] OBTEZO_RESULT_ALREADY_UP_TO_DATE", false);
                    // Code 2 from JsonResultCheck is mapped to 10 so the download steps below are
                    // skipped.
                    errCode = (int)CommonFunction.ExistCode.WithoutUpdate;
                    final_OBTEZO = CommonFunction.OBTEZO_RESULT.OBTEZO_RESULT_ALREADY_UP_TO_DATE;
                }
                else
                {
                    commonFunction.WriteLog("[OBTEZOErr] Failed to connect to server", false);
                    errCode = (int)CommonFunction.ExistCode.FailedGetServerVersion;
                    final_OBTEZO = CommonFunction.OBTEZO_RESULT.OBTEZO_RESULT_UNKOWN;
                }
                if (errCode == 0)
                {// Config 다운로드
                    errCode = commonFunction.DownloadConfig();
                }
                if (errCode == 0)
                {// 다운로드 받은 Config 의 hash 값 확인
                    errCode = commonFunction.CheckHash();
                }
                if (errCode == 0)
                {// 다운로드 받은 Config 의 파일 크기 확인
                    errCode = commonFunction.CheckSize();
                }
                if (errCode == 0)
                {// 다운로드 받은 Config 압축 해제
                    errCode = commonFunction.UnzipConfig();
                }
            }
            else
            {
                if(errCode == 0)
                    errCode = commonFunction.CopyTestModeFile();
            }


            if (errCode == 0)
            {
                errCode = commonFunction.GetDownloadVersion(); // 다운로드한 파일내에 있는 버전 체크해서 저장.
            }
            else
            {
                commonFunction.WriteLog(String.Format("errcode: {0}", errCode), true);
            }

            // Test mode reaches the install step even when an earlier step failed. installProfile
            // receives final_OBTEZO by ref and its return value then overwrites it.
            if (errCode == 0 || isTestMode)
            {// 압축 해제된 파일 적용
                // error is avoided regardless of the installation result.
                final_OBTEZO = (CommonFunction.OBTEZO_RESULT)commonFunction.installProfile(arg1Check, arg2Check, ref final_OBTEZO);
            }

            // error is avoided regardless of the installation result.
            if (errCode == 0)
            {// config 정보 업데이트.
                commonFunction.UpdateXml("LatestVersion", commonFunction.latestVersion);
            }
            // error is avoided regardless of the installation result.
            if (errCode == 0 || errCode == (int)CommonFunction.ExistCode.WithoutUpdate)
            {// config 정보 업데이트 -- checkdate, updatecount
                commonFunction.UpdateXml("CheckDate", commonFunction.GetToday("yyyyMMdd"));
                commonFunction.UpdateXml("CheckCount", commonFunction.xmlCheckConfigCount.ToString());
                // From here on, errCode holds updateFlag, so the latest-version and update-date
                // steps depend on that flag rather than on the download chain.
                errCode = commonFunction.updateFlag;
               

            }
            else
            {
                commonFunction.WriteLog("[OBTEZOInfo] CheckDate writing test.", true);
                // CheckDate is written on both branches, so a failed run still records that a
                // check took place.
                commonFunction.UpdateXml("CheckDate", commonFunction.GetToday("yyyyMMdd"));
            }


            if (errCode == 0)
            {
                errCode = commonFunction.GetLatestVersion();
            }
            // error is avoided regardless of the installation result.
            if (errCode == 0)
            {// config 정보 업데이트.
                commonFunction.UpdateXml("UpdateDate", commonFunction.GetToday("yyyyMMdd"));
                commonFunction.UpdateXml("UpdateCount", commonFunction.xmlUpdateConfigCount.ToString());
            }

            commonFunction.WriteLog(String.Format("CheckConfig ExitCode [{0}] LastVersion [{1}] LatestVersion [{2}]", errCode, commonFunction.lastVersion, commonFunction.latestVersion), false);
            commonFunction.WriteLog("Update tool returned with 0x" + final_OBTEZO.ToString("X"), false);
            System.Environment.Exit((int)final_OBTEZO);
        }
    }
}
