@rem Stands in for the T-Sentinel Vault installer served by the stand-in update feed.
@echo Stand-in installer: nothing is installed.
@pause
