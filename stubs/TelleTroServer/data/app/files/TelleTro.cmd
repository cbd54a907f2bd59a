@echo This stands in for the TelleTro app. & pause
