/*
 * Declares five int-backed enumerations that give fixed numeric codes for request kinds, node
 * kinds, key kinds, account-operation results and product editions. Every member has an explicit
 * value, so the numbers stay the same if members are reordered, and code that converts them to or
 * from int keeps matching.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities {
	/// <summary>
	/// Values fall in separate numeric bands and are not contiguous; for example 6 has no member,
	/// so (WFRequestType)6 is a value Enum.IsDefined rejects.
	/// </summary>
	public enum WFRequestType : int {
		
		CMScope = 0,
		
		ThreatStatistic = 1,
		
		ActiveRoamingClient = 2,
		
		TopXThreat = 3,
		
		ApplicationCompliance = 4,
		
		ComponentCompliance = 5,
		
		ApplicationServerStatus = 7,
		
		ApplicationStatus = 8,
		
		TopXThreatTrail = 9,
		
		ThreatDistributedTrail = 10,
		
		AntiVirusSummary = 101,
		
		SpywareSummary = 102,
		
		ContentSecuritySummary = 103,
		
		WebSecuritySummary = 104,
		
		NetworkVirusSummary = 105,
		
		ViolationStatus = 106,
		
		PersonalFirewallSummary = 107,
		
		UserThreatDetection = 108,
		
		EndpointThreatDetection = 109,
		
		CalledorCriticalEvents = 110,
		
		FRSMalwareDetection = 200,
		
		WRSTopBadActors = 201,
		
		WRSTopTargetedVictims = 202,
		
		ERSSpamSourceMap = 203,
		
		FRSTopMalwareDetection = 204,
		
		SPNThreatStatistic = 205,
		
		SPNComponentCompliance = 206,
		
		ADWidget = 300,
		
		SCloudTreeWidget = 301,
		
		PolicyResult = 501,
		
		QuickLaunchResult = 502,
		
		/// <summary>
		/// This run counts down from 999 to 988 and skips 992, which is declared later as
		/// GetChannelList, so Enum.GetValues (sorted by value) lists members in a different order
		/// from the source.
		/// </summary>
		ViolationCnt = 999,
		
		TemplateMatch = 998,
		
		TopViolators = 997,
		
		ViolationCntByChannel = 996,
		
		TopTemplateByChannel = 995,
		
		TemplateMatchByChannel = 994,
		
		TopViolatorsByChannel = 993,
		
		TemplateMatchByTemplate = 991,
		
		TopChannelByTemplate = 990,
		
		ViolationCntByTemplate = 989,
		
		TopViolatorsByTemplate = 988,
		
		TopViolationPolicy = 1000,
		
		SensitiveFilesOverTime = 950,
		
		TopSensitiveFilesDetected = 951,
		
		TopSensitiveMachines = 952,
		
		TopTemplateMatches = 953,
		
		GetRuleList = 954,
		
		DLPIncidentJobWidget = 1001,
		
		TrendOverTime = 1003,
		
		UserStatusBySeverity = 1004,
		
		GetIncidentList = 1005,
		
		GetIncidentDetail = 1006,
		
		AddFileDownloadLog = 1007,
		
		ChangeIncidentStatus = 1008,
		
		UpdateFileDownloadResult = 1009,
		
		CnCEvents = 1100,
		
		CnCGetEventListOperation = 1101,
		
		CnCObjectConnectTrendOvertime = 1102,
		
		CnCGetHostListOperation = 1103,
		
		CnCTotalCount = 1111,
		
		SuspiciousObjectList = 1120,
		
		ServerStatus = 1200,
		
		QueryCompromisedHostLogSummary = 1201,
		
		QueryCompromisedHostLogDetail = 1202,
		
		QueryPotentialCompromisedHostWidget = 1300,
		
		WidgetResource = 2000,
		
		GetChannelList = 992,
		
		/// <summary>
		/// 799 sits below every band above it, yet it is declared last.
		/// </summary>
		CheckSt = 799,
	}
}

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities {
	/// <summary>
	/// Unknown_Node is 0, so default(eNode_Type) and unset fields read as Unknown_Node.
	/// </summary>
	public enum eNode_Type : int {
		
		Unknown_Node = 0,
		
		Product_Entity_Node = 1,
		
		Account_Entity_Node = 2,
		
		Domain_Entity_Node = 3,
		
		Cascading_Entity_Node = 4,
		
		Service_Entity_Node = 5,
		
		Cluster_Entity_Node = 6,
		
		Agent_Node = 7,
		
		Folder_Node = 8,
		
		TMI_Node = 9,
		
		Temp_View_Node = 10,
	}
}

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities {
	/// <summary>
	/// AC_TRIAL is 0, so an unset value reads as AC_TRIAL.
	/// </summary>
	public enum enACKeyType : int {
		
		AC_TRIAL = 0,
		
		AC_FULL = 1,
	}
}

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities {
	/// <summary>
	/// Codes start at 1000, so default(enErrorAccountManagement), which is 0, matches no named
	/// member.
	/// </summary>
	public enum enErrorAccountManagement : int {
		
		AccountOperationSuccessfully = 1000,
		
		AccountIsNotExist = 1001,
		
		DeleteSystemAccount = 1002,
		
		DeleteAccountUnknownError = 1003,
		
		AddAccountIdIsDuplicate = 1004,
		
		AddAccountUnsuccessfully = 1005,
		
		EditAccountUnsuccessfully = 1006,
		
		DeleteAccountTypeUnsuccessfully = 1007,
		
		DeleteSystemAccountType = 1008,
		
		CanNotFindADAccountByUserNameAndDomainName = 1009,
		
		AccountTypeIsNotExist = 1010,
		
		/// <summary>
		/// Success and AccountOperationSuccessfully are both 1000 and compare equal, and ToString
		/// on that value may return either name, so compare values rather than strings.
		/// </summary>
		Success = AccountOperationSuccessfully,
		
		/// <summary>
		/// ModifiedFail and EditAccountUnsuccessfully are both 1006, the same as with Success
		/// above.
		/// </summary>
		ModifiedFail = EditAccountUnsuccessfully,
	}
}

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities {
	/// <summary>
	/// EnterpriseVersion is 0, so an unset value reads as EnterpriseVersion.
	/// </summary>
	public enum enProductVersion : int {
		
		EnterpriseVersion = 0,
		
		StandardVersion = 1,
	}
}
