@rem Stand-in for the update installer, served by stubs/update-server: it installs nothing.
@echo Update 1.0.1 stand-in: nothing was installed.
@pause
