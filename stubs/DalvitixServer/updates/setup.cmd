@echo Stand-in for a newer setup of the program: it only shows that the update was launched.
@pause
