namespace QuaroDor._03_ViewModels;

public class S060200VmProfilePic
{
}
